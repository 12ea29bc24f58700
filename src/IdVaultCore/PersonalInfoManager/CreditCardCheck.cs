/*
 * Offers saved credit cards for a web page and fills the chosen card into it. The page is skipped
 * if its site hash is on the exception list from settings, or if the card filler finds no fields
 * on it. Otherwise, a named event is created and its name is passed to the vault's card list. The
 * code then waits for that event, either while pumping the dispatcher or on a thread-pool thread.
 * The chosen card's text is parsed into CreditCardData and filled in, with Start and End progress
 * reported around the fill.
 */
using System.Collections.Generic;

using mshtml;

using System;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.IPC;
using MellaTor.IdVaultCore.PersonalInfoManager;
using MellaTor.IdVaultCore.Utils;
using System.Net.Cache;
using MellaTor.CommonDotNET.WebClientServices;
using System.Threading;
using System.Windows.Threading;
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.WebServiceWrappers;

namespace MellaTor.IdVaultCore.PersonalInfoManager
{
  static public class CreditCardCheck
  {
    public enum CreditCardFilloutProgress
    {
        Start,
        End
    }

    public delegate void CreditCardFilloutCB(CreditCardFilloutProgress progress);

    static public void PromptAndFillSelection(IdVaultIPC idVault, DOMHTML.IMellaTorHTML.IMellaTorHTMLDocument htmlDoc, CreditCardFilloutCB progressCB)
    {
        PromptAndFillSelection(idVault, htmlDoc, progressCB, true);
    }

    /// <summary>
    /// Cached list of SiteHash strings, built once from the comma-separated site list in settings.
    /// </summary>
    static private List<string> creditcardPromptExceptionSiteList;
    static private readonly object synchLock = new object();
    static public List<string> CreditCardPromptExceptionSiteList
    {
        get
        {
            // The null check runs outside the lock and the list is filled inside it; readers use
            // whatever list the field holds at that moment.
            if (creditcardPromptExceptionSiteList == null)
            {
                lock (synchLock)
                {
                    creditcardPromptExceptionSiteList = new List<string>();
                    string[] prefilterSiteURIs = Properties.Settings.Default.CreditCardPromptExceptionSiteList.Split(new char[] { ',' });
                    foreach (String siteURI in prefilterSiteURIs)
                    {
                        creditcardPromptExceptionSiteList.Add(new SiteHash(new Uri(siteURI)).ToString());
                    }
                }
            }
            return creditcardPromptExceptionSiteList;
        }
    }


    static public bool PromptAndFillSelection(IdVaultIPC idVault, DOMHTML.IMellaTorHTML.IMellaTorHTMLDocument htmlDoc, CreditCardFilloutCB progressCB, bool bAsync)
    {
        // Pages are compared by SiteHash, so matching is per site and not per exact URL.
        if (!string.IsNullOrEmpty(htmlDoc.Url.ToString()))
        {
            if (CreditCardPromptExceptionSiteList.Contains(new SiteHash(new Uri((string)htmlDoc.Url)).ToString()))
            {
                return false;
            }
        }

        IPageFiller<CreditCardData> ccFiller = new CreditCardPageFiller();
        if (!ccFiller.PageHasMyFields(htmlDoc))
            return false;

        // Prompt the user to select the card
        string ccSelectedFlag = "CCSelected" + htmlDoc.GetHashCode();
        EventWaitHandle ccSelected = new EventWaitHandle(false, EventResetMode.ManualReset, ccSelectedFlag);
        // The return value is the wait timeout in seconds; 0 means nothing was shown, so the
        // handle is closed and no fill happens.
        int secondsWaitingOnCreditCard = idVault.ShowCreditCards(ccSelectedFlag);
        if (secondsWaitingOnCreditCard == 0)
        {
            ccSelected.Close();
            return false;
        }

        // The synchronous path keeps the calling thread's dispatcher running while it waits; the
        // asynchronous path blocks a thread-pool thread instead and returns true immediately.
        if (!bAsync)
        {
            DoCreditCard(ccFiller, ccSelected, secondsWaitingOnCreditCard, idVault, htmlDoc, progressCB, true);
        }
        else
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                DoCreditCard(ccFiller, ccSelected, secondsWaitingOnCreditCard, idVault, htmlDoc, progressCB, false);
            });
        }
        // Regardless, we're done here.
        return true;
    }

    /// <summary>
    /// Returns true on timeout; the handle is closed in both cases, so it must not be reused
    /// afterwards.
    /// </summary>
    static private bool WaitForCreditCardSelection(EventWaitHandle ccSelected, int secondsWaitingOnCreditCard)
    {
        // waits on the form selection flag
        if (!ccSelected.WaitOne(TimeSpan.FromSeconds(secondsWaitingOnCreditCard),false))
        {
            // timed out
            ccSelected.Close();
            return true;
        }

        ccSelected.Close();
        return false;
    }

    /// <summary>
    /// The wait runs on a separate thread while this thread repeatedly invokes an empty delegate at
    /// Background priority. This lets higher-priority dispatcher work run until the worker sets
    /// done.
    /// </summary>
    static private bool WaitWhilePumpingForCreditCardSelection(EventWaitHandle ccSelected, int secondsWaitingOnCreditCard)
    {
        bool done = false;
        bool timeout = false;

        Thread workerThread = new Thread(new ThreadStart(delegate
        {
            try
            {
                // waits on the form selection flag
                if (!ccSelected.WaitOne(TimeSpan.FromSeconds(secondsWaitingOnCreditCard),false))
                {
                    // timed out
                    ccSelected.Close();
                    timeout = true;
                    return;
                }

                ccSelected.Close();
            }
            finally
            {
                done = true;
            }
        }));

        workerThread.Start();

        while (!done)
        {
            Dispatcher currentDispatcher = Dispatcher.CurrentDispatcher;
            currentDispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
            { return; }));
        }

        return timeout;
    }

    static private void DoCreditCard(IPageFiller<CreditCardData> cc, EventWaitHandle ccSelected, int secondsWaitingOnCreditCard, IdVaultIPC idVault, DOMHTML.IMellaTorHTML.IMellaTorHTMLDocument htmlDoc, CreditCardFilloutCB progressCB, bool waitWhilePumping)
    {
        try
        {
            // On timeout, the method returns early, but the finally block still reports End even
            // though Start was never reported.
            bool timedOut = waitWhilePumping ?
                WaitWhilePumpingForCreditCardSelection(ccSelected, secondsWaitingOnCreditCard) :
                WaitForCreditCardSelection(ccSelected, secondsWaitingOnCreditCard);

            if (timedOut)
            {
                return;
            }

            // Null or empty text means the user cancelled.
            string selectedData = idVault.GetSelectedCreditCard();
            if (String.IsNullOrEmpty(selectedData))
            {
                // The user canceled their Credit card selection.  Don't fill and don't submit the form, since
                // that would submit the form without *any* data.  Instead, just return.
                return;
            }

            ReportCCFilloutProgress(progressCB, CreditCardFilloutProgress.Start);
            LogCreditCardUsage(idVault);
            string[] tokens = selectedData.Split("\n".ToCharArray());
            // the form of the returned token is <fieldName>:<value>\n.  We trim off the field names
            // for simple parsing
            CreditCardData data = new CreditCardData();
            data.CardNumber = tokens[1].Split(":".ToCharArray())[1];
            // Enum.Parse throws unless the text exactly matches a CardType name.
            data.TypeOfCard = (CardType)Enum.Parse(typeof(CardType), tokens[2].Split(":".ToCharArray())[1]);
            // The trimmed expiry value holds a month and a year separated by a space, for example
            // "MM YYYY" splits into "MM" and "YYYY".
            String tmp = tokens[3].Split(":".ToCharArray())[1].Trim();
            data.ExpiryMonth = tmp.Split(" ".ToCharArray())[0];
            data.ExpiryYear = tmp.Split(" ".ToCharArray())[1];
            data.SecurityCode = tokens[4].Split(":".ToCharArray())[1];
            data.FirstName = tokens[5].Split(":".ToCharArray())[1];
            data.MiddleName = tokens[6].Split(":".ToCharArray())[1];
            data.LastName = tokens[7].Split(":".ToCharArray())[1];
            cc.FilloutPage(htmlDoc, data);
        }
        catch { }
        finally
        {
            ReportCCFilloutProgress(progressCB, CreditCardFilloutProgress.End);
        }
    }

    /// <summary>
    /// Sends a CC_FORM event through IPC. It runs before parsing, so the event is logged even when
    /// parsing or filling fails later.
    /// </summary>
    static private void LogCreditCardUsage(IdVaultIPC idVault)
    {
        LoggingParametersBag loggingBag = new LoggingParametersBag();
        loggingBag[ParameterType.EventType] = LogEventType.CC_FORM.ToString();
        LoggingHelper.SendLoggingPropertyBagIPC(idVault, loggingBag);
    }

    /// <summary>
    /// Callback exceptions are swallowed so progress reporting cannot break the fill or its finally
    /// block.
    /// </summary>
    static private void ReportCCFilloutProgress(CreditCardFilloutCB progressCB, CreditCardFilloutProgress progress)
    {
        try
        {
            if (progressCB != null)
            {
                progressCB(progress);
            }
        }
        catch { }
    }
  }
}
