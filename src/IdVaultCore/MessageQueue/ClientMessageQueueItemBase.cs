using System;

namespace MellaTor.IdVaultCore.MessageQueue
{
    /// <summary>
    /// A message kept in a client message queue until it is delivered.
    /// </summary>
    [Serializable]
    public abstract class ClientMessageQueueItemBase
    {
        public const int DefaultMaxDeliveryAttempts = 5;

        protected ClientMessageQueueItemBase()
        {
            MaxDeliveryAttempts = DefaultMaxDeliveryAttempts;
        }

        /// <summary>
        /// Delivers the message; returns the failure, or null when it was delivered.
        /// </summary>
        public abstract Exception DeliverMessage();

        public int CurrentDeliveryAttempts { get; set; }

        public int MaxDeliveryAttempts { get; set; }

        public DateTime LastDeliveryAttemptTimeUtc { get; set; }
    }
}
