namespace MellaTor.Web.IfacesEnumsStructsClasses
{
    /// <summary>
    /// The inline style of an element, as its "style" attribute gives it.
    /// </summary>
    public interface IHTMLStyle
    {
        object backgroundColor { get; set; }
    }
}
