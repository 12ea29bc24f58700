/*
 * Fetches a configuration object from a web service. The URL is the website's service root
 * followed by a relative path from settings. CallService puts the partner ID and token ID into a
 * fresh encrypted bag, sends it, and when the reply has no error and a non-empty body, decrypts it
 * and deserializes the XML into an AldeVioServiceConfig kept on DigestedResponseObject. GetConfig
 * runs that call and returns the config, or null when nothing was parsed.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Cryptography;

using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.Utils;
using MellaTor.ValbeNor.HTTPServiceOperation;

namespace MellaTor.IdVaultCore.HTTPServiceOperation
{
    public class HTTPServiceOperationAldeVioConfig : HTTPEncryptedBagServiceOperation<ConfigFetcherBag>
    {
        public enum ConfigKind
        {
            AldeVioWebSiteTrackingConfig
        }

        public HTTPServiceOperationAldeVioConfig(int partnerID, string tokenID)
            : base(ConfigKind.AldeVioWebSiteTrackingConfig.ToString())
        {
            this.PartnerId = partnerID;
            this.TokenId = tokenID;
        }

        public int PartnerId { get; private set; }
        public string TokenId { get; set; }

        /// <summary>
        /// The service argument is not used; the URL depends only on settings.
        /// </summary>
        protected override string GetServiceUrl(string service)
        {
            WebsiteURISettingProvider wsprovider = new WebsiteURISettingProvider();
            string serviceRootUrl = wsprovider.ServiceURIRootPath;
            string relativeServicePath = Properties.Settings.Default.HTTPServiceOperationUrlConfigFetcher;
            // Plain concatenation with no separator added, so any slash between root and path must
            // already be in one of the settings.
            string url = $"{serviceRootUrl}{relativeServicePath}";
            return url;
        }

        protected override HTTPServiceOperationResponse CallService()
        {
            // A new bag on each call keeps values from an earlier call from being sent again.
            Bag = new ConfigFetcherBag();

            // The partner ID is sent as its decimal string.
            this.Bag[ConfigFetcherBag.BagItems.PartnerID] = PartnerId.ToString();
            this.Bag[ConfigFetcherBag.BagItems.TokenID] = TokenId;

            HTTPServiceOperationEncryptedResponse response = DeliverMessageWithResponse<HTTPServiceOperationEncryptedResponse>();

            // Deserialization is attempted only when the reply has no error text and a non-empty
            // body; otherwise the response is returned without a digested object.
            if (response != null && string.IsNullOrEmpty(response.ResponseErrorException) && !string.IsNullOrEmpty(response.ResponseObjectString))
            {
                AldeVioServiceConfig config = Serialization.DeSerializeXML<AldeVioServiceConfig>(response.GetDecrytpedResponseObjectString());
                response.DigestedResponseObject = config;
            }

            return response;
        }

        public AldeVioServiceConfig GetConfig()
        {
            HTTPServiceOperationResponse response = CallService();

            // Null covers both a missing response and a reply that was not deserialized.
            if (response == null || response.DigestedResponseObject == null)
            {
                return null;
            }

            return (AldeVioServiceConfig)response.DigestedResponseObject;
        }
    }
}
