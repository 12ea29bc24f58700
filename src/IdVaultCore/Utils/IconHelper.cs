/*
 * Keeps one shared icon image and assigns it to a given window, leaving the window's icon
 * unchanged while none is set.
 */
using System.Windows;
using System.Windows.Media;
using System.Drawing;

namespace MellaTor.IdVaultCore.Utils
{
    public class IconHelper
    {
        public static ImageSource CurrentIcon { get ; set ; }

        public static void SetWindowIcon(Window win)
        {
            if (CurrentIcon != null)
            {
                win.Icon = CurrentIcon;
            }
        }
    }
}
