/*
 * Keeps a size-limited, binary-serializable FIFO of deliverable items and drains it on a
 * background thread. Enqueue adds under queueAccessSynch and sets the AutoResetEvent, which wakes
 * the worker. Each worker pass repeatedly peeks the head and calls its DeliverMessage. A success
 * dequeues the item; a failure moves it to the tail, or drops it once its attempt count equals its
 * maximum, and then ends the pass. Between passes the worker waits for the interval or for a
 * signal. After deserialization, the IDeserializationCallback rebuilds the locks and the signaler,
 * which are not serialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.MessageQueue
{
    [Serializable]
    public class ClientMessageQueueBase : IClientMessageQueue<ClientMessageQueueItemBase>, IDeserializationCallback
    {
        /// <summary>
        /// Stop waits at most this long for the worker to exit: 10 seconds, passed to Join as 10000
        /// ms.
        /// </summary>
        private const int dequeuerThreadExitTimeoutSec = 10;

        /// <summary>
        /// Head is the next item to try; guarded by queueAccessSynch and serialized, so saved items
        /// come back on reload.
        /// </summary>
        private Queue<ClientMessageQueueItemBase> messageQueue;
        
        /// <summary>
        /// Set by Stop and cleared by Start; the worker loop and DeliverMessages check it between
        /// items, so a stop takes effect after the current delivery attempt.
        /// </summary>
        private bool stopRequested;

        /// <summary>
        /// This is need for no Serialization
        /// </summary>
        [NonSerialized]
        private object queueAccessSynch;
        /// <summary>
        /// This need to serialization
        /// </summary>
        private object dequeuerThreadAccessSynch;
        /// <summary>
        /// This need to serialization
        /// </summary>
        private object deliverMessagesSynch;

        /// <summary>
        /// This is need for no Serialization
        /// </summary>
        [NonSerialized]
        private Thread dequeuerThread;

        /// <summary>
        /// Enqueue rejects new items once Count reaches this value; the setter only lets it grow.
        /// </summary>
        private int queueSizeLimit;
        private int dequeueingInvervalMilisec;

        /// <summary>
        /// This is need for no Serialization
        /// </summary>
        [NonSerialized]
        private AutoResetEvent cycleTimeoutSignaler;

        /// <summary>
        /// Kept out of serialization so subscribers are not written into the saved file.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<ItemMaxDeliveryAttemptsReachedEventArgs> ItemMaxDeliveryAttemptsReachedEvent;



        /// <summary>
        /// Initialize(false) creates the empty queue, loads the limit and interval from settings,
        /// and creates the signaler and locks.
        /// </summary>
        protected ClientMessageQueueBase()
        {
            Initialize(false);
        }

        /// <summary>
        /// this() runs first, so the values passed here replace the settings defaults that
        /// Initialize loaded.
        /// </summary>
        protected ClientMessageQueueBase(int queueSizeLimit, int dequeueingInvervalMilisec)
            : this()
        {
            this.queueSizeLimit = queueSizeLimit;
            this.dequeueingInvervalMilisec = dequeueingInvervalMilisec;
        }


        public int QueueMessageCount
        {
            get
            {
                lock (queueAccessSynch)
                {
                    return messageQueue.Count;
                }
            }
        }

        public int QueueSizeLimit
        {
            get { return queueSizeLimit; }
            set
            {
                // An equal or larger value is accepted; for example, going from 100 to 50 throws,
                // while 100 to 150 succeeds.
                if (value < queueSizeLimit)
                {
                    throw new InvalidOperationException("Shrinking the message queue is not allowed.");
                }
                queueSizeLimit = value;
            }
        }

        public ClientMessageQueueItemBase[] Messages
        {
            get
            {
                lock (queueAccessSynch)
                {
                    // Returns a new array in head-first order, so later queue changes do not alter
                    // it, though the items themselves are shared references.
                    return messageQueue.ToArray();
                }
            }
        }

        public void Save(string filePath)
        {
            lock (queueAccessSynch)
            {
                SaveInternal(filePath);
            }
        }


        public bool IsStarted
        {
            // Stop nulls the thread reference, so this reads false after Stop even if the Join
            // timed out.
            get { return dequeuerThread != null && dequeuerThread.IsAlive; }
        }

        public void Start()
        {
            lock (dequeuerThreadAccessSynch)
            {
                if (IsStarted)
                {
                    throw new InvalidOperationException("Message queue has already started");
                }

                // Each start creates a fresh signaler, replacing the one made in Initialize;
                // Enqueue and Stop signal whichever one is current.
                cycleTimeoutSignaler = new AutoResetEvent(false);
                dequeuerThread = new Thread(new ThreadStart(DequeuerThreadProc));
                dequeuerThread.IsBackground = true;
                // Cleared before the thread starts, so a flag left set by an earlier Stop does not
                // make the new worker exit at once.
                stopRequested = false;                    
                dequeuerThread.Start();
            }
        }

        public void Stop()
        {
            lock (dequeuerThreadAccessSynch)
            {                
                try
                {
                    // The flag is set before the signal, so a worker woken from its interval wait
                    // sees the stop and leaves the loop instead of waiting the full interval.
                    stopRequested = true;
                    cycleTimeoutSignaler.Set();
                    // If Stop runs with no thread, the null dereference is caught below; the
                    // reference is dropped in finally whether or not the Join finished.
                    dequeuerThread.Join(dequeuerThreadExitTimeoutSec * 1000);
                }
                catch
                {
                    // hey.. we tried.   Sometimes the scheduler doesn't like us
                }
                finally
                {
                    dequeuerThread = null;
                }
            }
        }

        public void Enqueue(ClientMessageQueueItemBase message)
        {
            lock (queueAccessSynch)
            {
                // A full queue means Count equals the limit; with a limit of 3 and 3 items, the
                // fourth call throws an exception that carries the rejected message.
                if (messageQueue.Count < queueSizeLimit)
                {
                    messageQueue.Enqueue(message);
                    // Wakes the worker out of its interval wait so the new item is tried right
                    // away.
                    cycleTimeoutSignaler.Set();
                }
                else
                {
                    throw new QueueSizeLimitReachedException(message);
                }
            }
        }

        public ClientMessageQueueItemBase Peek()
        {
            lock (queueAccessSynch)
            {
                // Queue.Peek throws InvalidOperationException when the queue is empty.
                return messageQueue.Peek();
            }
        }

        public void Clear()
        {
            lock (queueAccessSynch)
            {
                messageQueue.Clear();
            }
        }

        public void Flush(string filePath)
        {
            // Returns at once; delivery and save run on a new foreground thread, and any error
            // there is swallowed. DeliverMessages(true) requeues failed items whatever their
            // attempt count, raises no event, and stops at the first failure; the remaining items
            // are then saved.
            new Thread(delegate()
            {
                try
                {
                    DeliverMessages(true);
                    lock (queueAccessSynch)
                    {
                        SaveInternal(filePath);
                    }
                }
                catch {}
            }).Start();
        }


        /// <summary>
        /// Runs after the object graph is restored; Initialize(true) keeps the restored queue but
        /// recreates the signaler and locks and reloads the limit and interval from settings.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            Initialize(true);
        }        
        
        /// <summary>
        /// deliverMessagesSynch keeps a worker pass and a Flush pass from delivering at the same
        /// time; ignoreExceptions selects between the Flush behaviour and the worker behaviour.
        /// </summary>
        private void DeliverMessages(bool ignoreExceptions)
        {
            Trace.WriteLine("ClientMessageQueueBase -> DeliverMessages()");
            lock (deliverMessagesSynch)
            {
                while (QueueMessageCount > 0 && !IsStopRequested)
                {
                    ClientMessageQueueItemBase message = Peek();
                    try
                    {
                        Trace.WriteLine("ClientMessageQueueBase -> Attempting to deliver message...");
                        // A null result means success; a returned exception means failure, and an
                        // exception thrown from inside the call is handled by the catch below.
                        Exception e = message.DeliverMessage();
                        if (e != null)
                        {
                            Trace.WriteLine("ClientMessageQueueBase -> Message delivery failed...");
                            message.LastDeliveryAttemptTimeUtc = DateTime.UtcNow;
                            // The dequeue and re-enqueue run under one lock so no Enqueue can slip
                            // between them; the failed head goes to the tail and is dropped only
                            // when its attempt counter equals its maximum.
                            lock (queueAccessSynch)
                            {
                                ClientMessageQueueItemBase item = Dequeue();
                                if (ignoreExceptions || item.CurrentDeliveryAttempts != item.MaxDeliveryAttempts)
                                    EnqueueInternal(item);
                            }
                            // Rethrown so that a returned failure and a thrown failure end the
                            // pass through the same catch.
                            throw e;
                        }
                        else
                        {
                            // On success, removes the head, which was the message just delivered.
                            Dequeue();
                            Trace.WriteLine("ClientMessageQueueBase -> Message delivery successful -> Message Count: " + QueueMessageCount);
                        }

                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("ClientMessageQueueBase -> Exception Caught " + e);
                        if (!ignoreExceptions)
                        {
                            // Only worker passes raise the event, and only when the counts match;
                            // for a returned failure, this is the item that was just dropped
                            // instead of requeued.
                            if (message.CurrentDeliveryAttempts == message.MaxDeliveryAttempts)
                            {
                                ItemMaxDeliveryAttemptsReachedEventArgs eventArgs =
                                    new ItemMaxDeliveryAttemptsReachedEventArgs(message, e);
                                OnItemMaxDeliveryAttemptsReached(eventArgs);
                            }
                        }
                        // Any failure ends this pass; the worker tries again after the interval or
                        // the next Enqueue signal.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loops until Stop: one delivery pass, then a wait, re-checking the flag so a stop during
        /// a pass skips the wait.
        /// </summary>
        protected virtual void DequeuerThreadProc()
        {
            while (!IsStopRequested)
            {
                DeliverMessages(false);
                if (!IsStopRequested)
                {
                    // The AutoResetEvent returns early when Enqueue or Stop sets it; a Set that
                    // arrives during a pass makes this wait return immediately.
                    cycleTimeoutSignaler.WaitOne(dequeueingInvervalMilisec, false);
                }
            }
        }
       
        public int DequeueingInvervalMilisec
        {
            get { return dequeueingInvervalMilisec; }
            // A new value applies from the next wait onward.
            set { dequeueingInvervalMilisec = value; }
        }

        public class ItemMaxDeliveryAttemptsReachedEventArgs : EventArgs
        {
            private readonly ClientMessageQueueItemBase queueItem;
            private readonly Exception deliveryException;

            public ClientMessageQueueItemBase QueueItem
            {
                get { return queueItem; }
            }
            public Exception DeliveryException
            {
                get { return deliveryException; }
            }

            public ItemMaxDeliveryAttemptsReachedEventArgs(ClientMessageQueueItemBase queueItem, Exception deliveryException)
            {
                this.deliveryException = deliveryException;
                this.queueItem = queueItem;
            }
        }
        
        /// <summary>
        /// Subscriber exceptions are swallowed so they cannot end the worker thread.
        /// </summary>
        protected virtual void OnItemMaxDeliveryAttemptsReached(ItemMaxDeliveryAttemptsReachedEventArgs e)
        {
            try
            {
                if (ItemMaxDeliveryAttemptsReachedEvent != null)
                {
                    ItemMaxDeliveryAttemptsReachedEvent(this, e);
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Serializes the whole queue object to the file; any failure is ignored, so callers get no
        /// error.
        /// </summary>
        protected virtual void SaveInternal(string filePath)
        {
            try
            {
                // The binary form keeps the queued messages, and is the one a queue is loaded from.
                IO.BinarySerialize(this, filePath);
            }
            catch (Exception)
            { }           
        }

        protected bool IsStopRequested
        {
            get { return stopRequested; }
        }

        private void Initialize(bool deserializing)
        {
            Trace.WriteLine("In ClientMessageQueueBase -> Initialize() -> deserializing: " + deserializing);

            if (!deserializing)
            {
                Trace.WriteLine("In ClientMessageQueueBase -> messageQueue = new Queue<ClientMessageQueueItemBase>(queueSizeLimit);()");

                // Non-deserialization only job
                messageQueue = new Queue<ClientMessageQueueItemBase>(queueSizeLimit);
            }

            // Runs in both constructors and on deserialization, so a loaded queue takes its limit
            // and interval from current settings rather than from the file.
            queueSizeLimit = Properties.Settings.Default.MessageQueueDefaultSizeLimit;
            dequeueingInvervalMilisec = Properties.Settings.Default.MessageQueueDequeueingInvervalMilisec;

            // Do this on deserialization as well
            cycleTimeoutSignaler = new AutoResetEvent(false);
            // Fresh lock objects each time; after deserialization these replace the serialized
            // deliverMessagesSynch and dequeuerThreadAccessSynch.
            deliverMessagesSynch = new object();
            queueAccessSynch = new object();
            dequeuerThreadAccessSynch = new object();           
        }
        
        /// <summary>
        /// Monitor locks are reentrant, so DeliverMessages can call this while already holding
        /// queueAccessSynch.
        /// </summary>
        private ClientMessageQueueItemBase Dequeue()
        {
            lock (queueAccessSynch)
            {
                return messageQueue.Dequeue();
            }
        }

        private void EnqueueInternal(ClientMessageQueueItemBase message)
        {
            lock (queueAccessSynch)
            {
                messageQueue.Enqueue(message);                
            }
        }     
    }
}
