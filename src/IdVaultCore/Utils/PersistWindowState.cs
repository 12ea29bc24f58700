/*
 * Saves a WPF window's position, size and state in the current user's registry and restores them
 * when the window loads. Assigning Parent hooks the window's Closed, SizeChanged, LocationChanged
 * and Loaded events; the handlers keep the last normal-state bounds in fields, PersistData writes
 * them under the key that LowIntegrityRegPath builds, and OnLoad reads them back. Nothing is read
 * or written by the handlers until Enabled is true, and RegistryKeyName and
 * UseLowIntegrityLocation must be set before the window loads because they form the key path.
 * LoadStateEvent and SaveStateEvent let callers read or write extra values under the same open
 * key; registry errors during load and save are swallowed.
 */
using System;

namespace MellaTor.IdVaultCore.Utils
{
    public class PersistWindowState : System.ComponentModel.Component
    {
        /// <summary>
        /// The key handed to a handler is disposed as soon as the raising method's using block
        /// ends, so it is valid only during the call.
        /// </summary>
        public delegate void WindowStateDelegate(object sender, Microsoft.Win32.RegistryKey key);

        public event WindowStateDelegate LoadStateEvent;
        public event WindowStateDelegate SaveStateEvent;

        public PersistWindowState()
        {
        }

        public PersistWindowState(System.ComponentModel.IContainer container)
        {
            // Adding itself to the container lets the container dispose this component with the
            // others it holds.
            container.Add(this);
        }

        private System.Windows.Window m_parent;
        public System.Windows.Window Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                // The handlers are attached once and never removed, so a second assignment is
                // refused; the value must not be null, since the hookups below dereference it.
                if (m_parent != null)
                {
                    throw new System.InvalidOperationException("Parent must be set only once");
                }
                m_parent = value;
                m_parent.Closed += new EventHandler(this.OnWindowClosed);
                m_parent.SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnSizeChanged);
                m_parent.LocationChanged += new EventHandler(this.OnLocationChanged);
                m_parent.Loaded += new System.Windows.RoutedEventHandler(this.OnLoad);
                // Seeding the normal size from the window means a save before any SizeChanged
                // writes its real size; the left and top fields have no such seed and stay 0 until
                // LocationChanged or PersistLocation sets them.
                m_normalWidth = m_parent.Width;
                m_normalHeight = m_parent.Height;
            }
        }

        /// <summary>
        /// Reads the saved value even when Enabled is false; a missing value falls back to the
        /// window's current one, which needs Parent to be set, and a missing key gives 0.
        /// </summary>
        public double Left
        {
            get
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LowIntegrityRegPath))
                {
                    return (regKey != null) ? Convert.ToDouble(regKey.GetValue("Left", m_parent.Left)) : 0d;
                }
            }
        }

        public double Top
        {
            get
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LowIntegrityRegPath))
                {
                    return (regKey != null) ? Convert.ToDouble(regKey.GetValue("Top", m_parent.Top)) : 0d;
                }
            }
        }

        public double Width
        {
            get
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LowIntegrityRegPath))
                {
                    return (regKey != null) ? Convert.ToDouble(regKey.GetValue("Width", m_parent.Width)) : 0d;
                }
            }
        }

        public double Height
        {
            get
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LowIntegrityRegPath))
                {
                    return (regKey != null) ? Convert.ToDouble(regKey.GetValue("Height", m_parent.Height)) : 0d;
                }
            }
        }

        /// <summary>
        /// Unlike a location change, which only records the point, this writes all stored values to
        /// the registry at once.
        /// </summary>
        public void PersistLocation(System.Windows.Point location)
        {
            m_normalLeft = location.X;
            m_normalTop = location.Y;
            PersistData();
        }

        public static string LowIntegrityRegistryRootPath
        {
            get
            {
                return @"Software\AppDataLow\Software\";
            }
        }

        public static string PersistWindowStateRegRootKeyName
        {
            get
            {
                return Properties.Resources.SI_IDVault;
            }
        }

        public bool UseLowIntegrityLocation
        {
            get
            {
                return useLowIntegrityLocation;
            }
            set
            {
                useLowIntegrityLocation = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                m_enabled = value;
            }
        }

        public string RegistryKeyName
        {
            get
            {
                return m_regPath;
            }
            set
            {
                m_regPath = value;
            }
        }

        public bool AllowSaveMinimized
        {
            get
            {
                return m_allowSaveMinimized;
            }
            set
            {
                m_allowSaveMinimized = value;
            }
        }

        /// <summary>
        /// Only an explicit dispose drops the window reference; the base class is disposed in
        /// either case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    m_parent = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private string LowIntegrityRegPath
        {
            get
            {
                // With RegistryKeyName "Main" and the low-integrity flag set, the path is
                // Software\AppDataLow\Software\, then the resource name, a backslash and Main;
                // with the flag clear the AppDataLow\Software\ part is left out.
                return (useLowIntegrityLocation ? LowIntegrityRegistryRootPath + PersistWindowStateRegRootKeyName + System.IO.Path.DirectorySeparatorChar : @"Software\" + PersistWindowStateRegRootKeyName + System.IO.Path.DirectorySeparatorChar) + m_regPath;
            }
        }

        private void OnSizeChanged(object sender, System.EventArgs e)
        {
            // Sizes seen while maximized or minimized are skipped, so the stored size stays the
            // one the window returns to; each normal-state resize is written at once.
            if (m_parent.WindowState == System.Windows.WindowState.Normal)
            {
                m_normalWidth = m_parent.Width;
                m_normalHeight = m_parent.Height;
                PersistData();
            }
        }

        /// <summary>
        /// Moves only update the fields, which are written on the next resize, close or
        /// PersistLocation.
        /// </summary>
        private void OnLocationChanged(object sender, System.EventArgs e)
        {
            if (m_parent.WindowState == System.Windows.WindowState.Normal)
            {
                m_normalLeft = m_parent.Left;
                m_normalTop = m_parent.Top;
            }
            // The window state is captured only here, so the state saved is the one seen at the
            // last location change.
            m_windowState = m_parent.WindowState;
        }

        private void OnWindowClosed(object sender, System.EventArgs e)
        {
            // Closing writes the final bounds, including any moves not yet saved.
            PersistData();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            try
            {
                if (m_enabled)
                {
                    // When the key is missing the window keeps its own bounds and LoadStateEvent
                    // is not raised.
                    using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LowIntegrityRegPath))
                    {
                        if (regKey != null)
                        {
                            // All five values are read before any is applied, so a value that
                            // fails to convert throws into the empty catch and leaves the window
                            // untouched.
                            double left = Convert.ToDouble(regKey.GetValue("Left", m_parent.Left));
                            double top = Convert.ToDouble(regKey.GetValue("Top", m_parent.Top));
                            double width = Convert.ToDouble(regKey.GetValue("Width", m_parent.Width));
                            double height = Convert.ToDouble(regKey.GetValue("Height", m_parent.Height));
                            // The state was stored as an int, so it is cast back to the enum; the
                            // default is the window's own state as an int for the same reason.
                            System.Windows.WindowState winState = (System.Windows.WindowState)regKey.GetValue("WindowState", (int)m_parent.WindowState);

                            m_parent.Left = left;
                            m_parent.Top = top;
                            m_parent.Width = width;
                            m_parent.Height = height;
                            m_parent.WindowState = winState;

                            // Raised after the bounds are applied and while the key is still open,
                            // so a handler can read further values from it.
                            if (LoadStateEvent != null)
                            {
                                // Raise load event
                                LoadStateEvent(this, regKey);
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void PersistData()
        {
            try 
            {
                if (m_enabled)
                {
                    // CreateSubKey creates any missing part of the path, so the first save makes
                    // the whole key.
                    using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LowIntegrityRegPath))
                    {
                        regKey.SetValue("Left", m_normalLeft);
                        regKey.SetValue("Top", m_normalTop);
                        regKey.SetValue("Width", m_normalWidth);
                        regKey.SetValue("Height", m_normalHeight);
                        // Unless saving minimized is allowed, a minimized state is replaced by
                        // Normal, both in the field and in the registry, so the window does not
                        // reopen minimized.
                        if (m_allowSaveMinimized == false && m_windowState == System.Windows.WindowState.Minimized)
                        {
                            m_windowState = System.Windows.WindowState.Normal;
                        }
                        regKey.SetValue("WindowState", (int)m_windowState);

                        if (SaveStateEvent != null)
                        {
                            // Raise save event
                            SaveStateEvent(this, regKey);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The last bounds seen while the window was in the normal state; these, not the live
        /// window values, are what PersistData writes.
        /// </summary>
        private double m_normalLeft;
        private double m_normalTop;
        private double m_normalWidth;
        private double m_normalHeight;
        private System.Windows.WindowState m_windowState;
        private bool m_allowSaveMinimized;
        private bool useLowIntegrityLocation;
        /// <summary>
        /// Starts disabled, so no registry access happens through the handlers until a caller turns
        /// it on.
        /// </summary>
        private bool m_enabled = false;
        private string m_regPath;

    }
}
