using System;
using System.Net;
using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.ValbeNor.MessageQueue.PlainHTTP;

namespace MellaTor.IdVaultCore.MessageQueue.Tracking
{
    /// <summary>
    /// A tracking entity on its way to the tracking service: its XML travels as the Payload of a
    /// logging bag, with the log type, the token it belongs to and its message id.
    /// </summary>
    [Serializable]
    public class TrackingClientMessageQueueItem : PlainHTTPClientMessageQueueItem
    {
        private readonly LoggingParametersBag bag = new LoggingParametersBag();

        public TrackingClientMessageQueueItem(int logType, string tokenId, string messageId, string xmlMessage, bool isHeartbeat)
        {
            bag[ParameterType.EventType] = logType.ToString();
            bag[ParameterType.TokenMessageId] = tokenId;
            bag[ParameterType.TransactionMessageId] = messageId;
            bag[ParameterType.Payload] = xmlMessage;
            IsHeartbeat = isHeartbeat;
        }

        public bool IsHeartbeat { get; private set; }

        public LoggingParametersBag Bag
        {
            get { return bag; }
        }

        public override Exception DeliverMessage()
        {
            HttpWebRequest request = GetHTTPRequest(new WebsiteURISettingProvider().ServiceURIRootPath + Properties.Settings.Default.TrackingServiceUrl);
            PackParameters(request, bag);
            return DeliverMessageInternal(request);
        }
    }
}
