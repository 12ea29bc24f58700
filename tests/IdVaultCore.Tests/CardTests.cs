/*
 * Exercises credit card filling against a signed-in vault that holds one card. IdVaultIPC wraps
 * the vault, and its ChooseCard picks a card by Id, or none with null. CreditCardCheck, the
 * keyword filler and the match container each fill checkout pages, and the tests read the field
 * values back. Offer turns the asynchronous fill into a blocking call by waiting for the End
 * progress step. One test checks that a card keeps every field through its stored byte form.
 */
using System.Collections.Generic;
using System.Threading;
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.MSIEHTML;
using MellaTor.IdVaultCore.FormFillManager;
using MellaTor.IdVaultCore.IPC;
using MellaTor.IdVaultCore.PersonalInfoManager;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using Xunit;

namespace IdVaultCore.Tests
{
    /// <summary>
    /// Shares the Vault collection with ListenerTests, so xUnit never runs their tests at the same
    /// time.
    /// </summary>
    [Collection("Vault")]
    public class CardTests
    {
        /// <summary>
        /// The card's expiry of month 3 must match the option "03", so the fill has to write the
        /// month with a leading zero.
        /// </summary>
        private const string Months = "<option>01</option><option>02</option><option>03</option><option>04</option>";
        private const string Years = "<option>2026</option><option>2027</option><option>2028</option>";

        /// <summary>
        /// Static, so the file is written once per test run; the field names here are the ones
        /// Value reads back after a fill.
        /// </summary>
        private static readonly string Checkout = Pages.Write("checkout.html",
            "<form id='pay' action='done.html'><select name='cardtype'><option>Visa</option><option>MasterCard</option><option>American Express</option></select>" +
            "<input type='text' name='cardnumber'><input type='text' name='firstname'><input type='text' name='lastname'>" +
            "<select name='expmonth'>" + Months + "</select><select name='expyear'>" + Years + "</select>" +
            "<input type='password' name='cvv'><input type='submit' value='Pay'></form>");

        private static CryptoToken VaultWithACard()
        {
            string file;
            CryptoToken token = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);
            token.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            // As ACardIsKeptInTheVaultAsACreditCardItem reads back, the arguments are Id 5,
            // address Id 2, type, first, middle and last name, number, expiry month 3, year 2027
            // and security code.
            token.CreateData(new CreditCardDataItem(5, 2, CardType.AmericanExpress, "Ann", null, "Lee", "378282246310005", 3, 2027, "1234").ToTokenDataItem());
            return token;
        }

        private static string Value(IMellaTorHTMLDocument doc, string name)
        {
            // On a select this reads the chosen option's text, as the checks on cardtype and
            // expmonth show.
            return HtmlUtil.GetAttribute(Pages.ByName(doc, name), "value");
        }

        /// <summary>
        /// Offers the vault's cards for the page and waits until the fill is over; false when no
        /// card was offered.
        /// </summary>
        private static bool Offer(IdVaultIPC vaultProgram, IMellaTorHTMLDocument doc, List<CreditCardCheck.CreditCardFilloutProgress> progress)
        {
            // The callback adds every step to the caller's list and sets the event on End, so the
            // wait below blocks until the fill is over.
            using (ManualResetEvent ended = new ManualResetEvent(false))
            {
                CreditCardCheck.CreditCardFilloutCB report = step =>
                {
                    progress.Add(step);
                    if (step == CreditCardCheck.CreditCardFilloutProgress.End)
                        ended.Set();
                };
                // A false return means nothing was offered and no End will follow, so returning
                // before the wait avoids a ten-second stall.
                if (!CreditCardCheck.PromptAndFillSelection(vaultProgram, doc, report, true))
                    return false;
                // Fails the test if End does not arrive within 10000 ms.
                Assert.True(ended.WaitOne(10000));
                return true;
            }
        }

        [Fact]
        public void TheChosenCardIsFilledIntoTheCheckoutPage()
        {
            IdVaultIPC vaultProgram = new IdVaultIPC(VaultWithACard());
            // Id 5 is the card VaultWithACard stored, so the prompt returns that card.
            vaultProgram.ChooseCard(5);
            IMellaTorHTMLDocument doc = Pages.Show(Checkout).HTMLDocument;
            List<CreditCardCheck.CreditCardFilloutProgress> progress = new List<CreditCardCheck.CreditCardFilloutProgress>();

            Assert.True(Offer(vaultProgram, doc, progress));

            // A completed fill reports exactly Start and then End.
            Assert.Equal("Start,End", string.Join(",", progress));
            Assert.Equal("American Express", Value(doc, "cardtype"));
            Assert.Equal("378282246310005", Value(doc, "cardnumber"));
            Assert.Equal("Ann", Value(doc, "firstname"));
            Assert.Equal("Lee", Value(doc, "lastname"));
            // Expiry month 3 lands on the option "03".
            Assert.Equal("03", Value(doc, "expmonth"));
            Assert.Equal("2027", Value(doc, "expyear"));
            Assert.Equal("1234", Value(doc, "cvv"));
            // The fill logs exactly one message, and its event type is CC_FORM.
            Assert.Equal("CC_FORM", Assert.Single(vaultProgram.LoggedMessages)[MellaTor.CommonDotNET.WebClientServices.ParameterType.EventType]);
        }

        [Fact]
        public void NoCardIsOfferedOrFilledWithoutCardFieldsOrCardsOrWhenTheUserCancels()
        {
            IdVaultIPC vaultProgram = new IdVaultIPC(VaultWithACard());
            List<CreditCardCheck.CreditCardFilloutProgress> progress = new List<CreditCardCheck.CreditCardFilloutProgress>();
            // This page has no card fields, so nothing is offered and the shared progress list
            // stays empty, which the final "End" check relies on.
            Assert.False(Offer(vaultProgram, Pages.Show(Pages.Write("plain.html", "<form><input type='text' name='q'></form>")).HTMLDocument, progress));

            string file;
            CryptoToken empty = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);
            empty.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            // A vault without cards offers nothing, even on the checkout page.
            Assert.False(Offer(new IdVaultIPC(empty), Pages.Show(Checkout).HTMLDocument, progress));

            IMellaTorHTMLDocument doc = Pages.Show(Checkout).HTMLDocument;
            // With no card chosen, the fill is still offered but reports only End, with no Start,
            // and leaves the number empty.
            vaultProgram.ChooseCard(null);
            Assert.True(Offer(vaultProgram, doc, progress));
            Assert.Equal("End", string.Join(",", progress));
            Assert.True(string.IsNullOrEmpty(Value(doc, "cardnumber")));
        }

        [Fact]
        public void ACardIsKeptInTheVaultAsACreditCardItem()
        {
            CryptoToken token = VaultWithACard();
            // The card is picked out of the raw items by its idCreditCard type and decoded from
            // its bytes.
            TokenDataItem item = token.GetAllData(true, true).Find(i => i.DataType == TokenDataType.idCreditCard);

            PICreditCard card = new CreditCardDataItem(item.DataValue).ToPICreditCard();

            // Assert.Equal on object arrays compares boxed values, so month and year must be cast
            // to byte and ushort; the null middle name comes back as "".
            Assert.Equal(new object[] { 5, 2, CardType.AmericanExpress, "Ann", "", "Lee", "378282246310005", (byte)3, (ushort)2027, "1234" },
                new object[] { card.Id, card.AddressId, card.TypeOfCard, card.FirstName, card.MiddleName, card.LastName, card.CardNumber, card.ExpiryMonth, card.ExpiryYear, card.SecurityCode });
            // Two bytes do not form a card item, so the constructor throws instead of decoding.
            Assert.Throws<DataItemIncompatibleFormatException>(() => new CreditCardDataItem(new byte[] { 2, 0 }));
        }

        [Fact]
        public void TheKeywordFillerFillsTheFieldsItKnowsOnTheSitesItKnows()
        {
            IdVaultIPC vaultProgram = new IdVaultIPC(VaultWithACard());
            vaultProgram.ChooseCard(5);
            // The filler decides by the page's URL, so the document is loaded with a URL; the
            // field names and ids are the keywords it matches.
            mshtml.HTMLDocumentClass page = new mshtml.HTMLDocumentClass(null);
            page.Load("https://www.amazon.com/checkout", "<html><body><form><select name='cardTypeElemName'><option>Visa</option><option>American Express</option></select>" +
                "<input type='text' id='CardNumberId'><input type='text' name='FullElemName'><select name='ExpMonthElemName'>" + Months + "</select>" +
                "<input type='text' name='ExpYearElemName'><input type='text' id='SecCodeId'></form></body></html>");
            IMellaTorHTMLDocument doc = new MSIEHTMLDocument(page);
            IFormFiller filler = new CCardFillerByKeyword(vaultProgram);

            // The filler is a candidate only for https on its known host; plain http on the same
            // host and any other host are both refused.
            Assert.True(filler.IsCandidateForFormFill(new System.Uri("https://www.amazon.com/checkout")));
            Assert.False(filler.IsCandidateForFormFill(new System.Uri("http://www.amazon.com/checkout")));
            Assert.False(filler.IsCandidateForFormFill(new System.Uri("https://www.paypal.com/")));
            mshtml.HTMLDocumentClass question = new mshtml.HTMLDocumentClass(null);
            question.Load("https://www.amazon.com/help", "<html><body><form><input type='text' name='question'></form></body></html>");
            // A page on the same host without card fields yields no matches.
            Assert.False(filler.FindMatchesForDocument(new MSIEHTMLDocument(question)));
            Assert.True(filler.FindMatchesForDocument(doc));
            IMellaTorHTMLElement number = Pages.ById(doc, "CardNumberId");
            // Each field type has one match object, indexed by CCardFieldType, and the element
            // lookup returns that same object.
            Assert.Same(filler.MatchObjects[(int)CCardFillerByKeyword.CCardFieldType.CardNumber], filler.FindMatchForElement(number));

            FormFillMatch[] filled = null;
            filler.FilloutForm(doc, ref filled);

            Assert.Equal("American Express", Value(doc, "cardTypeElemName"));
            Assert.Equal("378282246310005", HtmlUtil.GetAttribute(number, "value"));
            // The single full-name field gets the first and last names joined by a space.
            Assert.Equal("Ann Lee", Value(doc, "FullElemName"));
            Assert.Equal("03", Value(doc, "ExpMonthElemName"));
            // Here the year is a text input, yet it gets the same "2027" that a select would.
            Assert.Equal("2027", Value(doc, "ExpYearElemName"));
            Assert.Equal("1234", HtmlUtil.GetAttribute(Pages.ById(doc, "SecCodeId"), "value"));
        }

        [Fact]
        public void TheMatchContainerFillsEachRuleIntoTheFieldItsKeywordsFind()
        {
            IMellaTorHTMLDocument doc = Pages.Show(Checkout).HTMLDocument;
            // The container searches only CurrentDocument, so it is set before the candidate
            // search.
            CreditCardMatchContainer container = new CreditCardMatchContainer { CurrentDocument = doc };
            // FillData lists lowercase names separated by commas, and the card-type select ends on
            // the option whose text matches one of them.
            container.CardElementMatches.Add(new CreditCardMatch
            {
                SearchType = CreditCardMatchContainer.MatchContainerType.CARD_TYPE_MATCH_LIST, TagNameSearchList = "select,input",
                ElementKeywordMatch = CreditCardMatchContainer.CardTypeElementKeywordMatch, FillData = "mastercard,mc"
            });
            container.CardElementMatches.Add(new CreditCardMatch
            {
                SearchType = CreditCardMatchContainer.MatchContainerType.CARD_NUMBER_MATCH_LIST, TagNameSearchList = "input", InputTargetElementTypes = new[] { "text" },
                ElementKeywordMatch = CreditCardMatchContainer.CardNumberElementKeywordMatch, FillData = "5555555555554444"
            });
            container.CardElementMatches.Add(new CreditCardMatch
            {
                SearchType = CreditCardMatchContainer.MatchContainerType.CARD_CODE_MATCH_LIST, TagNameSearchList = "input", InputTargetElementTypes = new[] { "password" },
                ElementKeywordMatch = CreditCardMatchContainer.SecurityCodeElementKeywordMatch, FillData = "987"
            });

            // The order is needed: collect the candidate elements for each rule, pick one per
            // rule, then write the fill data.
            container.GetInputElementCandidates();
            container.SelectFinalMatches();
            container.Fill();

            Assert.Equal("MasterCard", Value(doc, "cardtype"));
            Assert.Equal("5555555555554444", Value(doc, "cardnumber"));
            Assert.Equal("987", Value(doc, "cvv"));
            // No rule targets the name fields, so firstname stays empty.
            Assert.True(string.IsNullOrEmpty(Value(doc, "firstname")));
        }
    }
}
