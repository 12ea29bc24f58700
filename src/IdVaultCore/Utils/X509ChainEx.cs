using System.Security.Cryptography.X509Certificates;

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// A certificate chain that is built without asking the revocation servers, so a signed file
    /// verifies offline.
    /// </summary>
    public class X509ChainEx : X509Chain
    {
        public X509ChainEx()
        {
            ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        }
    }
}
