// Stand-in for the vault program at the other end of IdVaultIPC, which shows the user the vault's
// cards and reports the one chosen. It runs in the caller's process: ShowCreditCards offers the
// cards of the vault it was given and signals the caller's named event at once, as if the user
// had chosen; GetSelectedCreditCard answers with the card set through ChooseCard (none chosen
// means the user cancelled); LogMessage keeps every bag logged through it.
using System;
using System.Collections.Generic;
using System.Threading;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.IdVaultCore.PersonalInfoManager;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;

namespace MellaTor.IdVaultCore.IPC
{
    public class IdVaultIPC
    {
        public const int SecondsToChooseACard = 30;

        private readonly CryptoToken token;
        private readonly List<LoggingParametersBag> loggedMessages = new List<LoggingParametersBag>();
        private int? chosenCardId;

        public IdVaultIPC(CryptoToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// The card the user picks next; null to cancel.
        /// </summary>
        public void ChooseCard(int? cardId)
        {
            chosenCardId = cardId;
        }

        public List<LoggingParametersBag> LoggedMessages
        {
            get { return loggedMessages; }
        }

        /// <summary>
        /// Offers the vault's cards; answers the seconds to wait for the choice, or 0 when the
        /// vault holds no card.
        /// </summary>
        public int ShowCreditCards(string eventName)
        {
            if (GetCards().Count == 0)
                return 0;

            using (EventWaitHandle chosen = EventWaitHandle.OpenExisting(eventName))
            {
                chosen.Set();
            }
            return SecondsToChooseACard;
        }

        /// <summary>
        /// The chosen card as "Field:value" lines: name, number, type, expiry ("MM YYYY"), security
        /// code, first, middle and last name. Empty when the user cancelled.
        /// </summary>
        public string GetSelectedCreditCard()
        {
            if (chosenCardId == null)
                return string.Empty;

            PICreditCard card = GetCards().Find(c => c.Id == chosenCardId.Value);
            if (card == null)
                return string.Empty;

            return string.Join("\n", new[]
            {
                "Card:" + card.TypeOfCard + " " + card.CardNumber.Substring(Math.Max(0, card.CardNumber.Length - 4)),
                "Number:" + card.CardNumber,
                "Type:" + card.TypeOfCard,
                "Expiry:" + card.ExpiryMonth.ToString("00") + " " + card.ExpiryYear,
                "SecurityCode:" + card.SecurityCode,
                "FirstName:" + card.FirstName,
                "MiddleName:" + card.MiddleName,
                "LastName:" + card.LastName
            });
        }

        public void LogMessage(LoggingParametersBag bag)
        {
            lock (loggedMessages)
            {
                loggedMessages.Add(bag);
            }
        }

        private List<PICreditCard> GetCards()
        {
            List<PICreditCard> cards = new List<PICreditCard>();
            foreach (TokenDataItem item in token.GetAllData(true, true))
            {
                if (item.DataType == TokenDataType.idCreditCard)
                    cards.Add(new CreditCardDataItem(item.DataValue).ToPICreditCard());
            }
            return cards;
        }
    }
}
