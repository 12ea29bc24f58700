/*
 * Fetches a CGPSConfig for a partner ID and auth token. GetConfig calls CallService, which fills a
 * new CGPSConfigFetcherBag and posts it. On a usable reply, CallService decrypts the body,
 * deserializes it from XML and stores the result in DigestedResponseObject.
 */
using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.Utils;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.Properties;

namespace MellaTor.ValbeNor.HTTPServiceOperation
{
	public class HTTPServiceOperationCGPSConfig : HTTPEncryptedBagServiceOperation<CGPSConfigFetcherBag>
	{
		public int PartnerId { get; private set; }
		public string TokenId { get; set; }
		public enum ConfigKind
		{
			CGPSConfig
		}

		/// <summary>
		/// The service name passed to the base is the enum's text, "CGPSConfig".
		/// </summary>
		public HTTPServiceOperationCGPSConfig(int partnerID, string tokenID)
			: base(ConfigKind.CGPSConfig.ToString())
		{
			PartnerId = partnerID;
			TokenId = tokenID;
		}

		protected override string GetServiceUrl(string service)
		{
			WebsiteURISettingProvider uriProvider = new WebsiteURISettingProvider();
			string root = uriProvider.ServiceURIRootPath;
			string serviceKind = Settings.Default.HTTPServiceOperationUrlCGPSConfigFetcher;
			// Root and setting are joined with no separator, so the root must already end where
			// the setting's path begins.
			string url = string.Format("{0}{1}", root, serviceKind);
			return url;
		}

		protected override HTTPServiceOperationResponse CallService()
		{
			Bag = new CGPSConfigFetcherBag();
			Bag[CGPSConfigFetcherBag.BagItems.PartnerID] = this.PartnerId.ToString();
			Bag[CGPSConfigFetcherBag.BagItems.AuthTokenID] = this.TokenId;
			
			var response = DeliverMessageWithResponse<HTTPServiceOperationEncryptedResponse>();

			// The reply is deserialized only when there is no error text and the body is
			// non-empty. Otherwise the response comes back with no digested object.
			if (response != null && string.IsNullOrEmpty(response.ResponseErrorException) && !string.IsNullOrEmpty(response.ResponseObjectString))
			{
				var cgpsConfig = Serialization.DeSerializeXML<CGPSConfig>(response.GetDecrytpedResponseObjectString());
				response.DigestedResponseObject = cgpsConfig;
			}

			return response;
		}

		/// <summary>
		/// Each call sends a new request. It returns null when there is no response, no digested
		/// object, or an object that is not a CGPSConfig.
		/// </summary>
		public CGPSConfig GetConfig()
		{
			HTTPServiceOperationResponse response = CallService();
			if(response != null && response.DigestedResponseObject != null)
			{
				return response.DigestedResponseObject as CGPSConfig;
			}
			return null;
		}
	}
}
