/*
 * Sets up a freshly initialized token: it makes a random SO PIN from a new Guid's text,
 * initializes the token with it and sets the user PIN. It then names the token and, signed in with
 * the user PIN, stores the SO PIN as token data. Failures while signing out, naming or storing the
 * SO PIN are swallowed; only exceptions from InitializeToken or InitUserPIN reach the caller.
 */
using System;
using System.Security;
using System.Windows.Forms;

namespace MellaTor.IdVaultCore.TokenModel.Devices
{
    /// <summary>
    /// Device helper collection
    /// </summary>
    public class DeviceHelper
    {
        /// <summary>
        /// Returns true whenever InitializeToken and InitUserPIN do not throw. tokenGuid gets the
        /// Guid that token.InitializeToken hands back through its out parameter, not the one used
        /// to build the SO PIN.
        /// </summary>
        public static bool InitializeToken(CryptoToken token, string tokenName, SecureString userPIN, out Guid tokenGuid)
        {
            bool initialized = false;

            // Internal name for the SO PIN data
            string sSOPINInternalTokenName = "G ID";

            // Create a SO PIN
            Guid SOPINGuid = Guid.NewGuid();
            SecureString soPIN = new SecureString();
            foreach (char c in SOPINGuid.ToString())
            {
                soPIN.AppendChar(c);
            }

            token.InitializeToken(soPIN, sSOPINInternalTokenName, out SOPINGuid);

            // set a user pin different from the so pin
            token.InitUserPIN(userPIN);

            try
            {
                token.SignOut();
            }
            catch (SignOutFailedException)
            {
            }

            initialized = true;

            if (initialized)
            {
                try
                {
                    token.SetTokenName( tokenName);
                    initialized = true;
                }
                catch (Exception)
                {
                }

                try
                {
                    token.SignIn( userPIN);

                    // Place the SO PIN into the token
                    token.SetSOPINTokenData( soPIN, false);

                    try
                    {
                        token.SignOut();
                    }
                    catch (SignOutFailedException)
                    {
                    }

                    initialized = true;
                }
                catch (Exception)
                {
                }
            }

            tokenGuid = SOPINGuid;
            return initialized;
        }

    }
}
