using System;
using MellaTor.WebServiceProxies;

namespace MellaTor.IdVaultCore.TokenModel.TokenManager
{
    /// <summary>
    /// Provides information in case software token is used instead of smart card or USB token. 
    /// </summary>
    public class SoftTokenContext
    {
        /// <summary>
        /// Certificate name of the client
        /// </summary>
        public String ClientCertName { get; set; }

        /// <summary>
        /// PIN storage service username
        /// </summary>
        public String PINServiceUsername { get; set; }

        /// <summary>
        /// PIN storage service server address
        /// </summary>
        public String PINServiceAddress { get; set; }

        /// <summary>
        /// Make a backup cert? Normally, we make a backup cert on first init. Virtual simulator may force a backup on every run.
        /// </summary>
        public Boolean BackupCert { get; set; }

        /// <summary>
        /// Handles callbacks when a PIN storage calls takes too long.
        /// </summary>
        public WCFPerformanceLogger ServiceSlowPerfLogger { get; set; }
    }
}
