/*
 * Defines the public contract of a client message queue typed to ClientMessageQueueItemBase items,
 * covering inspection, enqueueing, starting and stopping delivery, and saving to a file. It also
 * declares the exception that Enqueue throws when the queue is full; that exception can carry the
 * rejected item.
 */
using System;
using System.Xml.Serialization;

namespace MellaTor.IdVaultCore.MessageQueue
{
    public interface IClientMessageQueue<T> 
        where T : ClientMessageQueueItemBase
    {       
        T[] Messages { get; }
        int QueueMessageCount { get; }
        int QueueSizeLimit { get; set; }
        bool IsStarted { get; }
        int DequeueingInvervalMilisec { get;  }

        void Enqueue(T message);
        T Peek();
        void Clear();
                
        void Start();
        void Stop();

        void Flush(string filePath);
        void Save(string filePath);
    }

    public class QueueSizeLimitReachedException : ApplicationException
    {
        private readonly ClientMessageQueueItemBase itemBeingEnqueued;

        public QueueSizeLimitReachedException() : base()
        { }

        /// <summary>
        /// Holds the rejected item so the caller can retry it or save it elsewhere.
        /// </summary>
        public QueueSizeLimitReachedException(ClientMessageQueueItemBase itemBeingEnqueued) : base()
        {
            this.itemBeingEnqueued = itemBeingEnqueued;
        }

        public QueueSizeLimitReachedException(string msg) : base(msg)
        { }

        public QueueSizeLimitReachedException(string msg, Exception innerException) : base(msg, innerException)
        { }

        public ClientMessageQueueItemBase ItemBeingEnqueued
        {
            get { return itemBeingEnqueued; }
        }
    }
}
