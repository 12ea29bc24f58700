/*
 * Fetches DNSSEC data for a partner ID through the encrypted-bag POST pattern. CallService sends
 * the partner ID with an empty auth token. When the reply carries no error text and a non-empty
 * body, it decrypts the body and deserializes it as DnssecInfoResults. GetDNSSecData returns that
 * object and otherwise returns null. When a response arrived but nothing was digested, it first
 * traces the error text, the raw body and the response's string form.
 */
using System.Diagnostics;
using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.Utils;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.Properties;

namespace MellaTor.ValbeNor.HTTPServiceOperation
{
	public class HTTPServiceOperationGetDNSSecData : HTTPEncryptedBagServiceOperation<ConfigFetcherBag>
	{
		public int PartnerId { get; private set; }
		public enum ConfigKind
		{
			DNSSecConfig
		}

		public HTTPServiceOperationGetDNSSecData(int partnerID)
			: base(ConfigKind.DNSSecConfig.ToString())
		{
			PartnerId = partnerID;
		}

		protected override string GetServiceUrl(string service)
		{
			WebsiteURISettingProvider uriProvider = new WebsiteURISettingProvider();
			string root = uriProvider.ServiceURIRootPath;
			string serviceKind = Settings.Default.HTTPServiceOperationGetDNSSecData;
			string url = string.Format("{0}{1}", root, serviceKind);
			return url;
		}

		protected override HTTPServiceOperationResponse CallService()
		{
			Bag = new ConfigFetcherBag();
			Bag[ConfigFetcherBag.BagItems.PartnerID] = this.PartnerId.ToString();
			// The auth token is sent as an empty string, so the partner ID is the only value that
			// identifies the request.
			Bag[ConfigFetcherBag.BagItems.AuthTokenID] = "";
			
			var response = DeliverMessageWithResponse<HTTPServiceOperationEncryptedResponse>();
			
			if (response != null && string.IsNullOrEmpty(response.ResponseErrorException) && !string.IsNullOrEmpty(response.ResponseObjectString))
			{
				var resp = Serialization.DeSerializeXML<DnssecInfoResults>(response.GetDecrytpedResponseObjectString());
				response.DigestedResponseObject = resp;
			}

			return response;
		}

		/// <summary>
		/// A new request goes out on every call; nothing is cached between calls.
		/// </summary>
		public DnssecInfoResults GetDNSSecData()
		{
			HTTPServiceOperationResponse response = CallService();
			if (response != null && response.DigestedResponseObject != null)
			{
				return response.DigestedResponseObject as DnssecInfoResults;
			}
			// This branch is reached only when a response exists but holds no digested object. The
			// error text and raw body are each traced only when non-empty.
			if (response != null)
			{
				Trace.WriteLine("");
				Trace.TraceInformation("GetDNSSecData returning null (even though response was NOT null...because DigestedResponseObject is null).");
				if (string.IsNullOrEmpty(response.ResponseErrorException) == false)
					Trace.TraceInformation("GetDNSSecData service has ResponseErrorException: " + response.ResponseErrorException);
				if (string.IsNullOrEmpty(response.ResponseObjectString) == false)
					Trace.TraceInformation("GetDNSSecData service has ResponseObjectString: " + response.ResponseObjectString);
				Trace.WriteLine("");
				Trace.TraceInformation("GetDNSSecData service response.ToString() is: " + response);
			}

			return null;
		}
	}
}
