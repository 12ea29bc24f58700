using System;
using System.Collections.Generic;

using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.IdVaultCore.Utils;
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.TokenModel.TokenManager;
using MellaTor.IdVaultCore.Features;

namespace MellaTor.IdVaultCore.TokenModel
{
    /// <summary>
    /// Static helpers for token data. Feature data alternates between the slots keyed A and B, so
    /// one copy stays on the token while the other is rewritten.
    /// </summary>
    public class TokenHelper
    {
        const string KEY_A = "A";
        const string KEY_B = "B";

        /// <summary>
        /// Validates the given token name and ensures it is of valid length and character makeup.
        /// </summary>
        /// <param name="tokenName">Name of the token</param>
        /// <returns></returns>
        public static bool ValidateTokenName(string tokenName)
        {
            // tokenName must not be null. Accepts 1 to 32 chars, each printable ASCII from space
            // through tilde, so the name survives the ASCII encoding in TokenNameDataItem
            // unchanged.
            bool retVal = tokenName.Length > 0 && !(tokenName.Length > 32);
    
            if (retVal)
            {
                // Make sure the display name is gettable by the Token Api
                foreach (char keyChar in tokenName.ToCharArray())
                {
                    if (keyChar < ' ' || keyChar > '~')
                    {
                        retVal = false;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Creates phishing protection data on the token.
        /// </summary>
        /// <param name="token">Token to write phishing protection data to.</param>
        public static void CreatePhishingProtectionData(CryptoToken token)
        {
            // Best effort: every exception, including a missing token, is swallowed and the caller
            // gets no signal.
            try
            {
                PhishProtectionDataItem phishProtectionDataItem = new PhishProtectionDataItem();
                TokenDataItem protectionData = phishProtectionDataItem.ToTokenDataItem();
                token.SetPhishingProtectionData(protectionData.DataValue);
            }
            catch (TokenNotPresentException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets the token information in the specified token.
        /// </summary>
        /// <param name="token">CryptoToken object for writing on the smart card.</param>
        public static void SetTokenInfo(CryptoToken token)
        {   
            // Set the token info.
            try
            {
                // As with the phishing data, all failures are swallowed.
                TokenInfoDataItem tid = new TokenInfoDataItem();
                token.SetTokenInfoData(tid.ToTokenDataItem());
            }
            catch (TokenNotPresentException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Get the idVault data items from the token including the triads, phish protection, and token name.
        /// </summary>
        /// <param name="cryptoToken">Token</param>
        /// <returns>Collection of data items, empty if none are saved</returns>
        public static PublicDataItems GetPublicDataItems(CryptoToken cryptoToken)
        {
            // Stays null if the token is null or if reading its data throws before the holder is
            // created.
            PublicDataItems publicData = null;

            if (cryptoToken != null)
            {
                try
                {
                    List<TokenDataItem> tokenData = cryptoToken.GetAllData(false, true);
                    publicData = new PublicDataItems();
                    foreach (TokenDataItem dataItem in tokenData)
                    {
                        // Unsupported types are skipped per item. Any other parse failure leaves
                        // the loop through the outer catch, which returns the items gathered so
                        // far.
                        try
                        {
                            // A later item of the same type replaces an earlier one. Feature data
                            // is the exception: it is collected in a list.
                            switch (dataItem.DataType)
                            {
                                case TokenDataType.idDisplayNameTriads:
                                    publicData.TriadsDataItem = (TriadsDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem);
                                    break;
                                case TokenDataType.idInitInfo:
                                    publicData.InitInfoDataItem = (InitInfoDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem);
                                    break;
                                case TokenDataType.idPersonalInfoCache:
                                    publicData.PersonalInfoCacheDataItem = (PersonalInfoCacheDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem);
                                    break;
                                case TokenDataType.idPhishingProtection:
                                    publicData.PhishProtectionDataItem = (PhishProtectionDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem);
                                    break;
                                case TokenDataType.idTokenInfo:
                                    publicData.TokenInfoDataItem = (TokenInfoDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem);
                                    break;
                                case TokenDataType.idTokenName:
                                    publicData.TokenNameDataItem = (TokenNameDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem);
                                    break;
                                case TokenDataType.idFeatures:
                                    publicData.AddFeaturesDataItem((FeaturesDataItem)IDVaultDataItemFactory.CreateDataItem(dataItem));
                                    break;
                                default:
                                    //do nothing for other data items.
                                    break;
                            }
                        }
                        catch (DataTypeNotSupportedException) {}
                    }
                }
                catch (TokenNotPresentException) { }
                catch (Exception) { }
            }

            return publicData;
        }
         
        /// <summary>
        /// Method to update TN subscription on this token
        /// NOTE! This throws exceptions if token is not present or insufficient memory.
        /// </summary>
        /// <param name="newExpDate">new expiration datetime</param>
        public static void UpdateTNSubscriptionOnToken(DateTime newExpDate)
        {
            // The new subscription is written first and the old one erased afterwards, so a failed
            // erase still leaves the new date on the token. Exceptions from WriteToToken reach the
            // caller.
            FeaturesDataItem newFdi = TrustedNetworkSubscription.WriteToToken(TokenManager.TokenManager.Instance, newExpDate, TrustedNetworkSubscription.AutoRenewalSetting.Yes, false);

            try
            {
                // A DataFailedException here is only logged, and any other exception is swallowed.
                TrustedNetworkSubscription.EraseSubscriptionFromToken(TokenManager.TokenManager.Instance, newFdi, true);
            }
            catch (DataFailedException dfe)
            {
                MellaTor.IdVaultCore.Tracking.TrackingService.Current.Submit(new Tracking.Trackers.DebugMessageTracker(CommonDotNET.WebClientServices.LogLevelType.Info.ToString(),
                                    WebServiceWrappers.LoggingHelper.LogDebugMessageCategory.SubscriptionFailure.ToString(),
                                    "Failed to erase old expiration date from token.", dfe.ToString(), null, Guid.NewGuid(), DateTime.UtcNow, 
                                    System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), "0", Utils.Versions.GetOSVersion(), Browser.BrowserLauncher.GetBrowserVersion(), null));
            }
            catch { }
        }

        /// <summary>
        /// Creates new feature data on the token. If there is already something there, add new data in other place than what was already there.
        /// </summary>
        /// <param name="tokenGuid">guid of token which features are stored in this instance</param>
        /// <param name="cryptoToken"></param>
        /// <exception cref="DataFailedException">If message to token failed for any reason</exception>
        /// <returns>FeaturesDataItem, the newly set feature data</returns>
        public static FeaturesDataItem CreateNewFeatureDataOnToken(Guid tokenGuid, CryptoToken cryptoToken)
        {
            Guid guidToken = tokenGuid;
            // An empty guid is replaced by a random one, which also changes the hash salt.
            if (guidToken == Guid.Empty)
            {
                guidToken = Guid.NewGuid();
            }

            // Writes to the slot not currently holding feature data. That is A when none is found
            // or the read fails, B when A is in use, and A otherwise.
            string nextWriteKey = KEY_A;
            TokenDataItem oldFeatureData;
            try
            {
                oldFeatureData = cryptoToken.GetFeatureData();
                if (oldFeatureData != null)
                {
                    if (oldFeatureData.SearchAttribute == KEY_A)
                    {
                        nextWriteKey = KEY_B;
                    }
                    else
                    {
                        nextWriteKey = KEY_A;
                    }
                }
            }
            catch
            {
            }

            FeaturesDataItem fdi = null;
            try
            {
                byte[] featureBlob = MellaTor.IdVaultCore.Features.FeatureManager.FeaturesToBlob();
                FeaturesDataItem currentFtd = new FeaturesDataItem(nextWriteKey, guidToken, featureBlob);
                // The old slot is left in place here, and RemoveOldFeatureDataFromToken deletes it
                // afterwards.
                cryptoToken.CreateFeatureData(currentFtd.ToTokenDataItem());
                fdi = currentFtd;
            }
            catch (DataFailedException) 
            {
                throw;
            }
            catch (InsufficientMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                // DataFailedException and InsufficientMemoryException pass through unchanged, and
                // anything else is wrapped as DataFailedException.
                throw new DataFailedException("Unexpected exception setting feature data", e);
            }

            return fdi;
        }

        /// <summary>
        /// Removes that feature from token that we are not using. Used in TN to clear old validity date and
        /// after Ping response to clear temp feature data.
        /// </summary>
        /// <param name="currentFeaturesDataItem">your current FeaturesDataItem, this is to check which key we are using</param>
        /// <param name="cryptoToken"></param>
        /// <exception cref="DataFailedException">If message to token fails for any reason. This is real error, NOT returned if no data is found from token</exception>
        public static void RemoveOldFeatureDataFromToken(FeaturesDataItem currentFeaturesDataItem, CryptoToken cryptoToken)
        {
            // A null item or an empty key is a no-op, so nothing is deleted when the current slot
            // is unknown.
            if (currentFeaturesDataItem == null || string.IsNullOrEmpty(currentFeaturesDataItem.ObjectKey))
            {
                return;
            }

            string keyToDelete;
            // Deletes the opposite slot: A when the key is B, and B for any other key.
            if (currentFeaturesDataItem.ObjectKey == KEY_B)
            {
                keyToDelete = KEY_A;
            }
            else
            {
                keyToDelete = KEY_B;
            }

            try
            {
                cryptoToken.DeleteFeatureData(keyToDelete);
            }
            catch (Exception e)
            {
                throw new DataFailedException("Unexpected exception removing old feature data", e);
            }
        }

        /// <summary>
        /// Removes that feature from token that we are using. This is useful in REV subscription, because
        /// in this case we are supposed not to save the feature data after reversion.
        /// </summary>
        /// <param name="currentFeaturesDataItem">your current FeaturesDataItem, this is to check which key we are using</param>
        /// <param name="cryptoToken"></param>
        /// <exception cref="DataFailedException">If message to token fails for any reason. This is real error, NOT returned if no data is found from token</exception>
        public static void RemoveFeatureDataFromToken(FeaturesDataItem currentFeaturesDataItem, CryptoToken cryptoToken)
        {
            if (currentFeaturesDataItem == null || string.IsNullOrEmpty(currentFeaturesDataItem.ObjectKey))
            {
                return;
            }

            try
            {
                // Deletes the slot the item itself occupies, leaving no feature data under that
                // key.
                cryptoToken.DeleteFeatureData(currentFeaturesDataItem.ObjectKey);
            }
            catch (Exception e)
            {
                throw new DataFailedException("Unexpected exception removing feature data", e);
            }
        }

        /// <summary>
        /// Writes the features to token. Creates a new and removes the old one if possible.
        /// </summary>
        /// <exception cref="DataFailedException">If any unexpected error happens</exception>
        /// <returns>FeaturesDataItem, the new data item that was set on the token</returns>
        public static FeaturesDataItem WriteFeatureDataToToken(Guid tokenGuid, CryptoToken cryptoToken)
        {
            FeaturesDataItem fdi = null;
            try
            {
                // Create before remove. If the write fails, the old slot is untouched. If the
                // removal fails, DataFailedException is thrown even though the new data is already
                // on the token.
                FeaturesDataItem newFtd = CreateNewFeatureDataOnToken(tokenGuid, cryptoToken);
                RemoveOldFeatureDataFromToken(newFtd, cryptoToken);
                fdi = newFtd;
            }
            catch (DataFailedException)
            {
                throw;
            }
            catch (InsufficientMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DataFailedException("Unexpected exception setting feature data", e);
            }

            return fdi;
        }
    }
}
