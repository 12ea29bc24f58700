/*
 * Works out a subscription expiry date and stores it on the trusted network subscription feature.
 * The expiry is one year after the token's init date when that date is known and not in the
 * future. Otherwise it falls back to either the fixed minimum date or one year from now. The
 * result is never earlier than the minimum. CreateTrustedNetworkSubscription writes that date into
 * the registered feature and turns auto-renewal off.
 */
using System;

namespace MellaTor.IdVaultCore.Features
{
    public class FeatureUtils
    {
        /// <summary>
        /// Lower bound for every date that GenerateExpirationDate returns.
        /// </summary>
        internal static DateTime SpecialMinimumDate = new DateTime(2007, 10, 17);

        public static DateTime GenerateExpirationDate(DateTime? localTokenInitDate, bool useMinimumAsDefault)
        {
            DateTime subscriptionExpirationDate;
            DateTime utcNow = DateTime.UtcNow;
            DateTime defaultExpirationUtcDate;
            DateTime minimum = SpecialMinimumDate;

            if (useMinimumAsDefault)
            {
                defaultExpirationUtcDate = minimum;
            }
            else
            {
                defaultExpirationUtcDate = utcNow.AddYears(1);
            }

            if (localTokenInitDate != null)
            {
                // An init date later than now is treated the same as a missing one and falls back
                // to the default.
                if(localTokenInitDate.Value.ToUniversalTime() > utcNow)
                {
                    subscriptionExpirationDate = defaultExpirationUtcDate;
                }
                else
                {
                    // For a token initialised two years ago this gives a date one year in the
                    // past, which is kept unless it is below the minimum.
                    subscriptionExpirationDate = localTokenInitDate.Value.ToUniversalTime().AddYears(1);
                }
            }
            else
            {
                subscriptionExpirationDate = defaultExpirationUtcDate;
            }

            // just make sure the expiration date is not less than the specia minimum date
            if (subscriptionExpirationDate < minimum)
            {
                subscriptionExpirationDate = minimum;
            }

            return subscriptionExpirationDate;
        }

        public static void CreateTrustedNetworkSubscription(DateTime? localTokenInitDate, bool useMinimumAsDefault)
        {
            DateTime subscriptionExpirationDate = GenerateExpirationDate(localTokenInitDate, useMinimumAsDefault);
            // GetFeature throws if the kind is not registered, and the cast throws if the registry
            // holds another type for it.
            TrustedNetworkSubscription tns = (TrustedNetworkSubscription)FeatureManager.GetFeature(IdVaultProductFeature.TrustedNetworkSubscription);

            tns.ExpirationDateUtc = subscriptionExpirationDate;
            tns.AutoRenewal = TrustedNetworkSubscription.AutoRenewalSetting.No;
        }
    }
}
