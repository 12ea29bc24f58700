using System;
using System.ServiceProcess;
using System.IO;
using System.Windows.Forms;
using System.Windows;
using System.Reflection;

namespace MellaTor.IdVaultCore.TokenModel.TokenManager
{
    /// <summary>
    /// Detects if the IDVault Flash has been unplugged from the
    /// client machine.
    /// </summary>
    public class USBDeviceUnplugDetector
    {
        // 1 second
        private const int checkFrequencyMillisecs = 1000;
        private System.Threading.Timer usbFlashUnplugCheckTimer;

        /// <summary>
        /// Raised to notify other parts of the client application that the
        /// IDVault Flash has been unplugged.
        /// </summary>
        public event EventHandler<EventArgs> USBDeviceUnplugged;

        /// <summary>
        /// Start monitoring whether the IDVault Flash is still attached
        /// </summary>
        public void Start()
        {
            // The timer callback may call Stop on a pool thread at the same time.
            lock (this)
            {
                // Stop any currently running checks
                Stop();

                // Configure timer to check whether the flash is attached,
                // running the first check after the number of milliseconds
                // defined by checkFrequencyMillisecs, repeating subsequent checks
                // every checkFrequencyMillisecs milliseconds.
                usbFlashUnplugCheckTimer =
                    new System.Threading.Timer(USBFlashUnplugChecker, null, checkFrequencyMillisecs, checkFrequencyMillisecs);
            }
        }

        /// <summary>
        /// Stop monitoring whether the IDVault Flash is still attached
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (null != usbFlashUnplugCheckTimer)
                {
                    // Disabling the timer first stops it from scheduling more callbacks before it
                    // is disposed.
                    usbFlashUnplugCheckTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    usbFlashUnplugCheckTimer.Dispose();
                    usbFlashUnplugCheckTimer = null;
                }
            }
        }

        /// <summary>
        /// The drive counts as attached only while IDVault.exe sits in the same folder as the
        /// running assembly. When the drive is removed, that file can no longer be found.
        /// </summary>
        public static bool IsUSBFlashDriveAttached
        {
            get
            {
                string exeFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "IDVault.exe");

                return File.Exists(exeFileName);
            }

        }

        private void USBFlashUnplugChecker(object state)
        {
            try
            {
                // Stop nulls this field, so a callback that was already queued when Stop ran does
                // nothing.
                if (null != usbFlashUnplugCheckTimer)
                {
                    if (!IsUSBFlashDriveAttached)
                    {
                        OnUSBFlashUnplugged();
                    }
                }
            }
            catch (Exception)
            {
                // Any error while probing the file system is treated as an unplug.
                OnUSBFlashUnplugged();
            }
        }

        private void OnUSBFlashUnplugged()
        {
            // Notify other components that the flash has been unplugged
            if (null != USBDeviceUnplugged)
            {
                // Stopping before raising the event makes it fire only once. With no subscriber,
                // nothing stops and the check repeats every second.
                Stop();
                USBDeviceUnplugged(this, EventArgs.Empty);
            }
        }

    }
}
