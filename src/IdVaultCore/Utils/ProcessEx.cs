using System;

namespace MellaTor.IdVaultCore.Utils
{
    public static class ProcessEx
    {
        /// <summary>
        /// The account name the current process runs under, without its domain.
        /// </summary>
        public static string GetAccountName()
        {
            return Environment.UserName;
        }
    }
}
