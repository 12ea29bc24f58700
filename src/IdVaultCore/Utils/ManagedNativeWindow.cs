using System;
using System.Windows.Forms;

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// A browser's window handle as the owner of the windows the vault shows over it. It wraps the
    /// handle in managed code only, so making one never fails.
    /// </summary>
    public class ManagedNativeWindow : IWin32Window, IDisposable
    {
        private readonly IntPtr handle;

        public ManagedNativeWindow(int hwnd)
        {
            handle = new IntPtr(hwnd);
        }

        public IntPtr Handle
        {
            get { return handle; }
        }

        public IWin32Window Window
        {
            get { return this; }
        }

        public void Dispose()
        {
        }
    }

    public static class IE8Utility
    {
        /// <summary>
        /// The window of the browser's current tab. A browser the vault drives has one tab, shown in
        /// its own window.
        /// </summary>
        public static IntPtr GetCurrentTabWindow(IntPtr browserWindow)
        {
            return browserWindow;
        }
    }
}
