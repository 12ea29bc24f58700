using System;
using System.IO;

using MellaTor.IdVaultCore.TokenModel;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;

namespace MellaTor.IdVaultCore.Features
{
    /// <summary>
    /// The trusted network subscription: in force until its expiration date. Its feature data is
    /// the date's ticks (8 bytes) followed by the auto-renewal setting (1 byte).
    /// </summary>
    public class TrustedNetworkSubscription : IdVaultFeature
    {
        public enum AutoRenewalSetting : byte
        {
            No = 0,
            Yes = 1
        }

        public DateTime ExpirationDateUtc { get; set; }

        public AutoRenewalSetting AutoRenewal { get; set; }

        public override bool Enabled
        {
            get { return ExpirationDateUtc > DateTime.UtcNow; }
        }

        public override string Name
        {
            get { return Properties.Resources.S_TrustedNetworkSubscriptionName; }
        }

        public override byte[] FeatureData
        {
            get
            {
                byte[] data = new byte[sizeof(long) + 1];
                BitConverter.GetBytes(ExpirationDateUtc.Ticks).CopyTo(data, 0);
                data[sizeof(long)] = (byte)AutoRenewal;
                return data;
            }
            set
            {
                if (value == null || value.Length < sizeof(long) + 1)
                {
                    SetDefaults();
                    return;
                }
                ExpirationDateUtc = new DateTime(BitConverter.ToInt64(value, 0), DateTimeKind.Utc);
                AutoRenewal = (AutoRenewalSetting)value[sizeof(long)];
            }
        }

        /// <summary>
        /// No subscription: expired on FeatureUtils' minimum date, not renewed.
        /// </summary>
        public override void SetDefaults()
        {
            ExpirationDateUtc = FeatureUtils.SpecialMinimumDate;
            AutoRenewal = AutoRenewalSetting.No;
        }

        /// <summary>
        /// Sets the subscription and writes the features into the token's free feature slot. The
        /// other slot is cleared too when removeOldData is set.
        /// </summary>
        public static FeaturesDataItem WriteToToken(TokenModel.TokenManager.TokenManager tokenManager, DateTime expirationDateUtc, AutoRenewalSetting autoRenewal, bool removeOldData)
        {
            TrustedNetworkSubscription subscription = (TrustedNetworkSubscription)FeatureManager.GetFeature(IdVaultProductFeature.TrustedNetworkSubscription);
            subscription.ExpirationDateUtc = expirationDateUtc;
            subscription.AutoRenewal = autoRenewal;

            return removeOldData
                ? TokenHelper.WriteFeatureDataToToken(tokenManager.TokenGuid, tokenManager.IDVaultToken)
                : TokenHelper.CreateNewFeatureDataOnToken(tokenManager.TokenGuid, tokenManager.IDVaultToken);
        }

        /// <summary>
        /// Clears the feature slot that currentFeaturesDataItem does not use. Failures throw only
        /// when throwOnFailure is set.
        /// </summary>
        public static void EraseSubscriptionFromToken(TokenModel.TokenManager.TokenManager tokenManager, FeaturesDataItem currentFeaturesDataItem, bool throwOnFailure)
        {
            try
            {
                TokenHelper.RemoveOldFeatureDataFromToken(currentFeaturesDataItem, tokenManager.IDVaultToken);
            }
            catch (Exception)
            {
                if (throwOnFailure)
                {
                    throw;
                }
            }
        }
    }
}
