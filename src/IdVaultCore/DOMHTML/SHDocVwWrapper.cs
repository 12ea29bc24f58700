using MellaTor.IdVaultCore.Browser;

namespace MellaTor.IdVaultCore.DOMHTML
{
    /// <summary>
    /// Names of the browsers the wrapped web browser controls are.
    /// </summary>
    public static class SHDocVwWrapper
    {
        public static class Browsers
        {
            public const MellaTorBrowserType IE = MellaTorBrowserType.IE;
        }
    }
}
