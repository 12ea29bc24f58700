/*
 * Sign-on exception for inter-process channel failures. The parameterless form gives a generic
 * message advising a log-off or reboot.
 */
using System;

using MellaTor.IdVaultCore.SignOn;


namespace MellaTor.IdVaultCore.IPC
{
    [Serializable]
    public class IPCChannelException : IDVaultSignOnException
    {
        public IPCChannelException() : base("An unexpected problem occurred in IDVault. Try to log-off or reboot your computer to correct this issue.") { }
        public IPCChannelException(string msg) : base(msg) { }
    }
}
