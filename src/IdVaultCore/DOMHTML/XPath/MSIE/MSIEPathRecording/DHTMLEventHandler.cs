using System.Runtime.InteropServices;
using mshtml;

namespace MellaTor.IdVaultCore.DOMHTML.XPath.MSIE.MSIEPathRecording
{
    public delegate void DHTMLEvent(IHTMLEventObj e);

    /// <summary>
    /// An object Internet Explorer can call as an element's event handler (an on... property): IE
    /// calls its default member, which hands the window's current event to Handler.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class DHTMLEventHandler
    {
        private readonly IHTMLDocument2 document;

        public DHTMLEventHandler(IHTMLDocument2 document)
        {
            this.document = document;
        }

        public DHTMLEvent Handler { get; set; }

        [DispId(0)]
        public void Call()
        {
            DHTMLEvent handler = Handler;
            if (handler != null)
                handler(document.parentWindow.@event);
        }
    }
}
