/*
 * Asks the server whether a subscriber ID has been used before. CallService posts the ID in a
 * SubscriptionDataBag, decrypts the reply and parses it as a bool into DigestedResponseObject.
 * WasSubscriberIDUsedBefore reads that result and sends a new request on every read.
 */
using System;
using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.Properties;

namespace MellaTor.ValbeNor.HTTPServiceOperation
{
	public class HTTPServiceOperationGetSubscriberCodeUsage : HTTPEncryptedBagServiceOperation<SubscriptionDataBag>
	{
		public string SubscriberID { get; set; }

		public HTTPServiceOperationGetSubscriberCodeUsage(string subscriberID)
			: base(string.Empty)
		{
			SubscriberID = subscriberID;
		}

		public Boolean WasSubscriberIDUsedBefore
		{
			get
			{
				var response = CallService();
				// The result is true only when the digested object is a boxed true. A false,
				// missing or non-bool value gives false.
				return response.DigestedResponseObject as Boolean? == true;
			}
		}

		protected override string GetServiceUrl(string service)
		{
			WebsiteURISettingProvider uriProvider = new WebsiteURISettingProvider();
			string root = uriProvider.ServiceURIRootPath;
			string serviceKind = Settings.Default.HTTPServiceOperationGetSubscriptionUsage;
			string url = string.Format("{0}{1}", root, serviceKind);
			return url;
		}

		protected override HTTPServiceOperationResponse CallService()
		{
			Bag = new SubscriptionDataBag();
			Bag[SubscriptionDataBag.BagItems.SubscriberID] = this.SubscriberID;

			var response = DeliverMessageWithResponse<HTTPServiceOperationEncryptedResponse>();
			if (response != null && !string.IsNullOrEmpty(response.ResponseObjectString))
			{
				// bool.Parse accepts "True" or "false" in any letter case. Any other text throws
				// out of CallService.
				response.DigestedResponseObject = bool.Parse(response.GetDecrytpedResponseObjectString());
			}
			return response;
		}
	}
}
