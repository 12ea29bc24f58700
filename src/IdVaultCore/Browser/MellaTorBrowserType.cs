namespace MellaTor.IdVaultCore.Browser
{
    /// <summary>
    /// The browser a page is in. IE, INTERNETEXPLORER and MSIE7 all name Internet Explorer.
    /// </summary>
    public enum MellaTorBrowserType
    {
        MSIE7 = 0,
        IE = MSIE7,
        INTERNETEXPLORER = MSIE7,
        FIREFOX = 1,
        CHROME = 2
    }
}
