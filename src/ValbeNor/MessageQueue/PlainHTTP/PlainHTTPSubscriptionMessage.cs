/*
 * Defines a queue item that posts a SubscriptionDataBag to the update-subscription endpoint.
 * DeliverMessage builds the URL from the endpoint enum, packs the bag into headers and returns the
 * base class's result, which is null on success.
 */
using System;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.Properties;

namespace MellaTor.ValbeNor.MessageQueue.PlainHTTP
{
	[Serializable]
	public class PlainHTTPSubscriptionMessage : PlainHTTPClientMessageQueueItem
	{
		public enum ServiceEndpointName
		{
			UpdateSubscription
		}

		/// <summary>
		/// Both values are set only here; their setters are private.
		/// </summary>
		public PlainHTTPSubscriptionMessage(SubscriptionDataBag bag, ServiceEndpointName serviceName)
		{
			Bag = bag;
			ServiceName = serviceName;
		}

		public override Exception DeliverMessage()
		{
			System.Net.HttpWebRequest request = GetHTTPRequest(GetServiceUrl(ServiceName));
			PackParameters(request, Bag);
			return DeliverMessageInternal(request);
		}

		public SubscriptionDataBag Bag { get; private set; }
		public ServiceEndpointName ServiceName { get; private set; }

		private static string GetServiceUrl(ServiceEndpointName service)
		{
			CommonDotNET.WebsiteURISettingProvider uriProvider = new CommonDotNET.WebsiteURISettingProvider();
			string root = uriProvider.ServiceURIRootPath;
			string serviceKind = string.Empty;
			// Only UpdateSubscription maps to a configured path. Any other value throws
			// InvalidOperationException before a request is built.
			switch (service)
			{
				case ServiceEndpointName.UpdateSubscription:
					serviceKind = Settings.Default.HTTPServiceOperationUrlUpdateSubcription;
					break;
				default:
					throw new InvalidOperationException("Invalid LoggingService");
			}
			string url = string.Format("{0}{1}", root, serviceKind);
			return url;
		}
	}
}
