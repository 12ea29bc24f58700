/*
 * Sends a token serial number and a subscription code to the subscription update service. The URL
 * comes from the service root plus a settings path. Success depends only on whether DeliverMessage
 * returns an exception, and no reply body is read. UpdateSubscription wraps that outcome as a
 * boolean.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.ValbeNor.HTTPServiceOperation;

using MellaTor.IdVaultCore.TokenModel;
using MellaTor.IdVaultCore;

namespace MellaTor.IdVaultCore.HTTPServiceOperation
{
    public class HTTPServiceOperationUpdateSubscription : HTTPEncryptedBagServiceOperation<SubscriptionDataBag>
    {
        /// <summary>
        /// An empty service name is passed because GetServiceUrl builds the URL from settings
        /// alone.
        /// </summary>
        public HTTPServiceOperationUpdateSubscription(string tokenID, string subscriptionCode):base(string.Empty)
        {
            this.TokenID = tokenID;
            this.SubscriptionCode = subscriptionCode;
        }

        public string TokenID { get; set; }
        public string SubscriptionCode { get; set; }
        
        protected override string GetServiceUrl(string service)
        {
            WebsiteURISettingProvider wsprovider = new WebsiteURISettingProvider();
            string serviceRootUrl = wsprovider.ServiceURIRootPath;
            string relativeServicePath = Properties.Settings.Default.HTTPServiceOperationUrlUpdateSubcription;
            string url = $"{serviceRootUrl}{relativeServicePath}";
            return url;
        }

        protected override HTTPServiceOperationResponse CallService()
        {
            Bag = new SubscriptionDataBag();

            Bag[SubscriptionDataBag.BagItems.TokenSerialNumber] = TokenID;
            Bag[SubscriptionDataBag.BagItems.SubscriptionCode] = SubscriptionCode;

            // DeliverMessage reports failure by returning an exception, which is turned into the
            // response's error text.
            Exception excp = DeliverMessage();
            return new HTTPServiceOperationResponse() { ResponseErrorException = excp == null ? null : excp.Message };
        }

        public bool UpdateSubscription()
        {
            HTTPServiceOperationResponse response = CallService();
            // CallService here always builds a new response, so the result depends only on whether
            // an error message was set.
            return response != null && response.ResponseErrorException == null;
        }
    }
}
