// The library's example: a new vault in the folder it is given, two site accounts and a card in
// it, and a sign-on to a local page in the IE browser stand-in with one of the accounts.
using System;
using System.IO;
using System.Threading;
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.AccountManager;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.PersonalInfoManager;
using MellaTor.IdVaultCore.PInvoke;
using MellaTor.IdVaultCore.SignOn;
using MellaTor.IdVaultCore.TokenModel;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.IdVaultCore.TokenModel.TokenManager;
using TokenFiles = MellaTor.IdVaultCore.TokenModel.TokenSimulator.Utils;
using MellaTor.IdVaultCore.Utils;
using MellaTor.Stubs.IEBrowser;

namespace MellaTor.Examples
{
    public static class Program
    {
        /// <summary>
        /// The PIN is used both to set up the vault and to sign in to it, so the two calls get the
        /// same value.
        /// </summary>
        private const string Pin = "1234";

        public static int Main(string[] args)
        {
            // Main takes exactly one argument, the folder. Any other count prints the usage line
            // and returns 2, the only nonzero code Main returns itself.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe <new folder>");
                return 2;
            }
            // The path is made absolute because WritePage turns paths under this folder into file
            // URIs, and new Uri throws on a relative path.
            string folder = Path.GetFullPath(args[0]);
            // Under Mono the user's application data, where the vault and the PIN store live, is
            // $XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

            // Prints the outcome of creating a certificate with the token files' certificate name
            // and issuer name.
            Console.WriteLine("certificate: " + CppUtils.CreateCertificate(TokenFiles.GetCertificateName(), TokenFiles.GetCertificateIssuerName(), 12));
            AccountsManager.Initialize(false);
            // The handler is subscribed before StartEvents is called, so any token-inserted event
            // raised once events start reaches AttachToken.
            TokenManager.Instance.TokenInsertedEvent += (initialized, token) => AccountsManager.Instance.AttachToken(token);
            TokenManager.Instance.StartEvents();
            CryptoToken vault = TokenManager.Instance.IDVaultToken;
            Console.WriteLine("vault: " + TokenFiles.GetTokenFilePath());

            Guid tokenGuid;
            // The Guid that InitializeToken gives out is stored as TokenManager's TokenGuid before
            // signing in.
            Console.WriteLine("set up: " + DeviceHelper.InitializeToken(vault, "Example Vault", SecureStringEx.ConvertToSecureString(Pin), out tokenGuid));
            TokenManager.Instance.TokenGuid = tokenGuid;
            // The next printout of IsSignedOn shows whether this sign-in took.
            vault.SignIn(SecureStringEx.ConvertToSecureString(Pin));
            Console.WriteLine("signed in: " + vault.IsSignedOn);

            // The form with id 'f' submits to welcome.html, the page written next. After a
            // successful sign-on the browser's final URL should be that page.
            string loginPage = WritePage(folder, "login.html",
                "<form id='f' action='welcome.html'><input type='text' name='user'><input type='password' name='pass'><input type='submit' value='Sign in'></form>");
            WritePage(folder, "welcome.html", "Welcome");
            SiteInfo bank = new SiteInfo("Bank", new Uri(loginPage), new DatabaseId("150"));
            DatabaseId bankId = null;
            // The fourth argument joins pairs with newlines: a path to a page element, then its
            // value. The form gets an empty value, and the user and password inputs get the same
            // user name and password that this call is given.
            AccountsManager.Instance.CreateTNAccount(bank, SecureStringEx.ConvertToSecureString("s3cret"), "ann", string.Join("\n", new[]
            {
                @"g\HTML\BODY\FORM[@id='f']", "",
                @"t..\FORM[@id='f']\INPUT[@name='user'|@type='text']", "ann",
                @"p..\FORM[@id='f']\INPUT[@name='pass'|@type='password']", "s3cret"
            }), ref bankId);
            // The second account has no element pairs (null) and a null id. It only appears in the
            // favorites list and is never signed on to.
            DatabaseId shopId = null;
            AccountsManager.Instance.CreateTNAccount(new SiteInfo("Shop", new Uri("https://shop.example.com/signin"), DatabaseId.NullId()),
                SecureStringEx.ConvertToSecureString("pw"), "ann@example.com", null, ref shopId);
            // The card goes in through CreditCardDataItem's token-data form and is read back
            // through the same type in the loop below.
            vault.CreateData(new CreditCardDataItem(1, 0, CardType.Visa, "Ann", "", "Lee", "4111111111111111", 3, 2027, "123").ToTokenDataItem());

            foreach (AccountTriad account in AccountsManager.Instance.Favorites)
                Console.WriteLine("account: " + account.databaseId + " " + account.displayName);
            // Only items of type idCreditCard are decoded. Substring(Length - 4) prints the last
            // four digits and throws on a number shorter than four characters.
            foreach (TokenDataItem item in vault.GetAllData(true, true))
            {
                if (item.DataType == TokenDataType.idCreditCard)
                {
                    PICreditCard card = new CreditCardDataItem(item.DataValue).ToPICreditCard();
                    Console.WriteLine("card: " + card.TypeOfCard + " ending " + card.CardNumber.Substring(card.CardNumber.Length - 4) + ", " + card.ExpiryMonth + "/" + card.ExpiryYear);
                }
            }

            // The favorite is built from the id that CreateTNAccount wrote into bankId and from
            // the same SiteInfo, with null options.
            FavoriteInfo favorite = AccountsManager.Instance.CreateFavoriteInfoWithOptions(bankId, bank, null);
            using (IEBrowser browser = new IEBrowser())
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Exception error = null;
                // The callback stores the error and sets the event. Main waits on that event
                // rather than on the call returning.
                new SiteSignOn(favorite).StartSignOnInBrowser((sender, e) => { error = e.Error; done.Set(); }, true, browser);
                // The wait lasts at most 10000 ms. "signed on" is true only if the callback came
                // in time with no error, and the URL is printed either way.
                Console.WriteLine("signed on: " + (done.WaitOne(10000) && error == null) + ", now at " + browser.HTMLDocument.Url);
            }
            vault.SignOut();
            return 0;
        }

        /// <summary>
        /// Wraps the body in html and body tags, writes the file into the folder, overwriting any
        /// file of that name, and returns its file URI.
        /// </summary>
        private static string WritePage(string folder, string name, string body)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, "<html><body>" + body + "</body></html>");
            return new Uri(file).AbsoluteUri;
        }
    }
}
