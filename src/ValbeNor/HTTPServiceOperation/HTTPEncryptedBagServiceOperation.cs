/*
 * Serves as the base for service calls that send an encrypted property bag as the headers of an
 * empty HTTP POST. A subclass gives the endpoint through GetServiceUrl and fills Bag inside
 * CallService. It then calls DeliverMessageWithResponse, which builds the request, packs Bag into
 * headers and returns the parsed reply. Bag must be set before either delivery method runs,
 * because both pack it into the request.
 */
using System;
using System.Net;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.MessageQueue.PlainHTTP;

namespace MellaTor.ValbeNor.HTTPServiceOperation
{
	public abstract class HTTPEncryptedBagServiceOperation<BagT> : PlainHTTPClientMessageQueueItem
		 where BagT : EncryptedPropertyBag
	{
		public BagT Bag { get; protected set; }
		public string ServiceName { get; private set; }
		public int OperationTimeoutSec { get; set; }
		public const int DefaultTimeoutSec = 3;

		protected abstract string GetServiceUrl(string service);
		protected abstract HTTPServiceOperationResponse CallService();
		/// <summary>
		/// The name is stored only to be handed to GetServiceUrl on each delivery.
		/// </summary>
		public HTTPEncryptedBagServiceOperation(string serviceName)
		{
			ServiceName = serviceName;
		}


		public override Exception DeliverMessage()
		{
			HttpWebRequest request = GetHTTPRequest(GetServiceUrl(ServiceName));
			PackParameters(request, Bag);
			return DeliverMessageInternal(request);
		}

		/// <summary>
		/// The timed path runs only when OperationTimeoutSec is above zero. Zero or a negative
		/// value falls back to the untimed overload, which waits on a plain GetResponse.
		/// </summary>
		protected virtual ResponseT DeliverMessageWithResponse<ResponseT>()
			where ResponseT : HTTPServiceOperationResponse, new()
		{
			HttpWebRequest request = GetHTTPRequest(GetServiceUrl(ServiceName));
			PackParameters(request, Bag);
			ResponseT retVal = null;
			if(OperationTimeoutSec > 0)
				retVal = DeliverMessageWithResponseInternal<ResponseT>(request, OperationTimeoutSec);
			else
				retVal = DeliverMessageWithResponseInternal<ResponseT>(request);
			return retVal;
		}
	}
}
