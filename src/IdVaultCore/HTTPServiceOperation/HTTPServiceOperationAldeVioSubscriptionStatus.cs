namespace MellaTor.IdVaultCore.HTTPServiceOperation
{
    using MellaTor.CommonDotNET;
    using MellaTor.CommonDotNET.HTTPServiceOperation;
    using MellaTor.CommonDotNET.WebClientServices;
    using MellaTor.ValbeNor.HTTPServiceOperation;

    /// <summary>
    /// Operation used to request the subscription status for a token from the server.
    /// </summary>
    public class HTTPServiceOperationAldeVioSubscriptionStatus : HTTPEncryptedBagServiceOperation<SubscriptionDataBag>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HTTPServiceOperationAldeVioSubscriptionStatus"/> class.
        /// </summary>
        /// <param name="tokenID">The id of the token.</param>
        public HTTPServiceOperationAldeVioSubscriptionStatus(string tokenID)
            : base(string.Empty)
        {
            this.TokenId = tokenID;
            // Three seconds, because Status makes this call while the caller waits.
            this.OperationTimeoutSec = DefaultTimeoutSec;
        }

        /// <summary>
        /// Gets or sets the token id.
        /// </summary>
        public string TokenId { get; set; }

        /// <summary>
        /// Builds the service URL.
        /// </summary>
        /// <param name="service">The service name.</param>
        /// <returns>The service URL.</returns>
        protected override string GetServiceUrl(string service)
        {
            var uriSetting = new WebsiteURISettingProvider();
            var serviceURIRootPath = uriSetting.ServiceURIRootPath;
            var serviceURI = Properties.Settings.Default.HTTPServiceOperationAldeVioSubscriptionStatus;
            // The root path and the service path are joined as they stand with no separator, so
            // one of the two settings has to supply the slash.
            var url = string.Format("{0}{1}", serviceURIRootPath, serviceURI);
            return url;
        }

        /// <summary>
        /// Service call operation. This is the actual work horse that will call the service.
        /// </summary>
        /// <returns>The result.</returns>
        protected override HTTPServiceOperationResponse CallService()
        {
            // A new bag is made on every call, so nothing from an earlier request travels with
            // this one.
            Bag = new SubscriptionDataBag();
            Bag[SubscriptionDataBag.BagItems.TokenId] = this.TokenId;

            var result = this.DeliverMessageWithResponse<HTTPServiceOperationEncryptedResponse>();

            // Decryption runs only when there is no error message and the body is not empty;
            // otherwise DigestedResponseObject keeps whatever the base left there, which Status
            // then checks.
            if (result != null && string.IsNullOrEmpty(result.ResponseErrorException) && !string.IsNullOrEmpty(result.ResponseObjectString))
            {
                result.DigestedResponseObject = result.GetDecrytpedResponseObjectString();
            }

            return result;
        }

        /// <summary>
        /// Use to retrieve the status of a token subscription.
        /// </summary>
        public AldeVioServiceConfig.SubscriptionStatus Status
        {
            get
            {
                var status = AldeVioServiceConfig.SubscriptionStatus.None;
                // Each read of this property sends a new request to the server, so reading Status
                // twice makes two calls; keep the value in a local instead of reading it again.
                var result = this.CallService();

                // Falls back to None when the call failed, no decrypted text was stored, or the
                // text is empty, so a network error looks the same as a "NONE" answer.
                if (result != null && result.DigestedResponseObject is string && !string.IsNullOrEmpty((string)result.DigestedResponseObject))
                {
                    // Upper-casing first lets "active" and "Active" both match; any text outside
                    // the five cases below also leaves the status at None.
                    var response = ((string)result.DigestedResponseObject).ToUpper();

                    switch (response)
                    {
                        case "NONE":
                            status = AldeVioServiceConfig.SubscriptionStatus.None;
                            break;

                        case "NOACCT":
                            status = AldeVioServiceConfig.SubscriptionStatus.NoAcct;
                            break;

                        case "ACTIVE":
                            status = AldeVioServiceConfig.SubscriptionStatus.Active;
                            break;

                        case "CAN90D":
                            status = AldeVioServiceConfig.SubscriptionStatus.Can90D;
                            break;

                        case "CANCEL":
                            status = AldeVioServiceConfig.SubscriptionStatus.Cancel;
                            break;
                    }
                }

                return status;
            }
        }
    }
}
