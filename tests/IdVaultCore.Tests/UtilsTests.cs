/*
 * Checks small helpers on their own: card-brand brush names, SecureString round trips, URL
 * encoding and decoding, registrable-domain extraction and the rolling log file. None of them
 * needs the vault or the server, so the class stays outside the Vault collection.
 */
using System;
using System.IO;
using System.Security;
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.Utils;
using Xunit;

namespace IdVaultCore.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CreditCardBrushNamesEachBrandAndFallsBackToGeneric()
        {
            Assert.Equal("CardAmericanExpress", MellaTor.Utils.CreditCard.GetCreditCardBrushString(CardType.AmericanExpress));
            Assert.Equal("CardVisa", MellaTor.Utils.CreditCard.GetCreditCardBrushString(CardType.Visa));
            // A card type without its own brush, here Unknown, maps to CardGeneric.
            Assert.Equal("CardGeneric", MellaTor.Utils.CreditCard.GetCreditCardBrushString(CardType.Unknown));
        }

        [Fact]
        public void SecureStringExRoundTripsAndRenewsTheCallersCopy()
        {
            SecureString secure = SecureStringEx.ConvertToSecureString("p@ss word");
            Assert.Equal("p@ss word", SecureStringEx.ConvertToString(secure));

            SecureString original = secure;
            // ConvertToStringEx takes the SecureString by ref and hands back a different instance
            // holding the same text, so callers must go on with the renewed reference.
            Assert.Equal("p@ss word", SecureStringEx.ConvertToStringEx(ref secure));
            Assert.NotSame(original, secure);
            Assert.Equal("p@ss word", SecureStringEx.ConvertToString(secure));
        }

        [Fact]
        public void FrameworkUtilsEncodingIsNotTheInverseOfDecoding()
        {
            // Encoding escapes the space but keeps '/', '?' and '=', while decoding turns %2F into
            // '/', so encoding the decoded "a/b" does not give back "a%2Fb".
            Assert.Equal("a%20b/c?d=1", FrameworkUtils.EncodeUrl("a b/c?d=1"));
            Assert.Equal("a/b", FrameworkUtils.DecodeUrl("a%2Fb"));
        }

        [Fact]
        public void DomainNameIsTheRegistrableDomain()
        {
            Assert.Equal("amazon.com", MellaTor.IdVaultCore.DomainName.DomainName.GetDomainName("https://www.amazon.com/x"));
            // A two-label suffix counts as one: shop.example.co.uk gives example.co.uk; an IP
            // address comes back whole without its port, and null gives the empty string.
            Assert.Equal("example.co.uk", MellaTor.IdVaultCore.DomainName.DomainName.GetDomainName("http://shop.example.co.uk/"));
            Assert.Equal("127.0.0.1", MellaTor.IdVaultCore.DomainName.DomainName.GetDomainName("http://127.0.0.1:8080/a"));
            Assert.Equal(string.Empty, MellaTor.IdVaultCore.DomainName.DomainName.GetDomainName(null));
        }

        [Fact]
        public void RollingLoggerAppendsFormattedLinesToItsFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rolling-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string previous = Environment.CurrentDirectory;
            // The test expects the log file in the current directory, so it points that at a new
            // folder and restores it in finally before deleting the folder.
            Environment.CurrentDirectory = folder;
            try
            {
                RollingLogger.WriteInfo("first message");
                RollingLogger.WriteError(new InvalidOperationException("second message"));

                // The log is the folder's only file; its lines keep call order, info first, then
                // the error with the exception's message.
                string[] lines = File.ReadAllLines(Directory.GetFiles(folder)[0]);
                Assert.Contains("|INFO:  first message", lines[0]);
                Assert.Contains("|ERROR: second message", lines[1]);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }
    }
}
