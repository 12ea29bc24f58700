/*
 * Asks the server for the product type of the subscription behind an auth token. The reply body is
 * parsed by enum name into IDServiceProductType without decryption. TranslateProductType turns a
 * product type into its display string from the resources. Each read of the IDServiceProductType
 * property sends a new request, and the constructor sets a 3-second limit so the timed delivery
 * path is used.
 */
using System;

using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.ClientServerComponents;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.Properties;

namespace MellaTor.ValbeNor.HTTPServiceOperation
{
    public class HTTPServiceOperationGetIDServiceProductType : HTTPEncryptedBagServiceOperation<SubscriptionDataBag>
    {
        public HTTPServiceOperationGetIDServiceProductType(string tokenID)
            : base(string.Empty)
        {
            TokenID = tokenID;
            // A positive OperationTimeoutSec makes DeliverMessageWithResponse take the timed path.
            OperationTimeoutSec = DefaultTimeoutSec;
        }

        public string TokenID { get; set; }

        public IDServiceProductType? IDServiceProductType
        {
            get
            {
                var response = CallService();
                if (response != null)
                    return (IDServiceProductType?)response.DigestedResponseObject;
                return null;
            }
        }

        /// <summary>
        /// IDG1 and LOCKBOX share the Essentials string. Any value without a case throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string TranslateProductType(IDServiceProductType productType)
        {
            switch (productType)
            {
                case CommonDotNET.ClientServerComponents.IDServiceProductType.NONE:
                    return IdVaultCore.Properties.Resources.S_IDGNoneProductType;
                case CommonDotNET.ClientServerComponents.IDServiceProductType.IDG1:
                case CommonDotNET.ClientServerComponents.IDServiceProductType.LOCKBOX:
					return IdVaultCore.Properties.Resources.S_IDGEssentialsProductType;
                case CommonDotNET.ClientServerComponents.IDServiceProductType.IDGEP:
                    return IdVaultCore.Properties.Resources.S_IDGPreferredProductType;
                case CommonDotNET.ClientServerComponents.IDServiceProductType.IDGP:
                    return IdVaultCore.Properties.Resources.S_IDGPremierProductType;
                default:
                    throw new ArgumentOutOfRangeException("productType");
            }
        }

		protected override string GetServiceUrl(string service)
		{
			WebsiteURISettingProvider uriProvider = new WebsiteURISettingProvider();
			string root = uriProvider.ServiceURIRootPath;
			string serviceKind = Settings.Default.HTTPServiceOperationGetIDServiceProductType;
			string url = string.Format("{0}{1}", root, serviceKind);
			return url;
		}

		protected override HTTPServiceOperationResponse CallService()
		{
            Bag = new SubscriptionDataBag();
			Bag[SubscriptionDataBag.BagItems.AuthTokenID] = this.TokenID;

			// The reply uses the plain response type and is not decrypted. Its body is parsed by
			// enum name, so "IDGP" becomes IDServiceProductType.IDGP. A name the enum lacks makes
			// Enum.Parse throw out of CallService.
			var response = DeliverMessageWithResponse<HTTPServiceOperationResponse>();
            if (response != null && !string.IsNullOrEmpty(response.ResponseObjectString))
            {
                response.DigestedResponseObject = Enum.Parse(typeof (IDServiceProductType), response.ResponseObjectString);
            }
			return response;
		}
    }
}
