/*
 * Drives PlainHTTPClientMessageQueue against the shared test server. Items are enqueued, then the
 * queue is started so it delivers them to the server under their service paths. The tests check
 * delivery order, retries, dropping and saving to a file. Each test uses its own queue file, so no
 * test reloads another test's saved items.
 */
using System;
using System.IO;
using System.Threading;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.IdVaultCore.MessageQueue;
using MellaTor.IdVaultCore.MessageQueue.PlainHTTP;
using Xunit;

namespace IdVaultCore.Tests
{
    [Collection("Vault")]
    public class MessageQueueTests
    {
        private readonly ServerFixture server;

        public MessageQueueTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Builds an item whose bag holds only a message. Once delivered it appears as
        /// "Logging/&lt;service&gt;\tMessage=&lt;text&gt;", as the first test asserts.
        /// </summary>
        private static PlainHTTPLogMessageQueueItem LogItem(string message, PlainHTTPLogMessageQueueItem.LoggingService service)
        {
            var bag = new LoggingParametersBag();
            bag[ParameterType.Message] = message;
            return new PlainHTTPLogMessageQueueItem(bag, service);
        }

        private static string QueueFile()
        {
            // Each call gives a path inside a new GUID-named folder; the folder itself is not
            // created here.
            return Path.Combine(Path.GetTempPath(), "queue-" + Guid.NewGuid().ToString("N"), "queue.bin");
        }

        [Fact]
        public void QueueDeliversItsItemsInOrderOnceStarted()
        {
            PlainHTTPClientMessageQueue queue = PlainHTTPClientMessageQueue.CreateInstance(QueueFile());
            queue.Enqueue(LogItem("first", PlainHTTPLogMessageQueueItem.LoggingService.AccountEvent));
            queue.Enqueue(LogItem("second", PlainHTTPLogMessageQueueItem.LoggingService.AccountEvent));

            queue.Start();
            string[] delivered = server.WaitForMessages("Logging/AccountEvent", 2);
            queue.Stop();

            Assert.Equal(new[] { "Logging/AccountEvent\tMessage=first", "Logging/AccountEvent\tMessage=second" }, delivered);
            Assert.Equal(0, queue.QueueMessageCount);
        }

        [Fact]
        public void AFailingItemIsRetriedThenDroppedWhileTheOthersGoOn()
        {
            // Every FraudEvent post is answered "Failed", so both fraud items fail on each
            // delivery attempt.
            server.SetAnswer("Logging/FraudEvent", "Failed");
            PlainHTTPClientMessageQueue queue = PlainHTTPClientMessageQueue.CreateInstance(QueueFile());
            // A 50 ms interval keeps the retries quick enough to finish inside the 10-second wait
            // below.
            queue.DequeueingInvervalMilisec = 50;
            PlainHTTPLogMessageQueueItem failing = LogItem("refused", PlainHTTPLogMessageQueueItem.LoggingService.FraudEvent);
            failing.MaxDeliveryAttempts = 2;
            // Allowed 1000 attempts, this item stays queued for the whole test, unlike the one
            // that is dropped after 2.
            PlainHTTPLogMessageQueueItem retried = LogItem("refused later", PlainHTTPLogMessageQueueItem.LoggingService.FraudEvent);
            retried.MaxDeliveryAttempts = 1000;
            ClientMessageQueueItemBase dropped = null;
            var droppedSignal = new ManualResetEvent(false);
            // The handler records the dropped item and wakes the test thread.
            queue.ItemMaxDeliveryAttemptsReachedEvent += (sender, e) => { dropped = e.QueueItem; droppedSignal.Set(); };

            queue.Enqueue(failing);
            queue.Enqueue(retried);
            queue.Enqueue(LogItem("accepted", PlainHTTPLogMessageQueueItem.LoggingService.BackupEvent));
            queue.Start();
            bool wasDropped = droppedSignal.WaitOne(10000);
            string[] accepted = server.WaitForMessages("Logging/BackupEvent", 1);
            queue.Stop();

            Assert.True(wasDropped);
            Assert.Same(failing, dropped);
            Assert.Equal(2, failing.CurrentDeliveryAttempts);
            Assert.Equal(new[] { "Logging/BackupEvent\tMessage=accepted" }, accepted);
            // Only the retried item is left: the failing item was dropped and the backup item was
            // delivered.
            Assert.Same(retried, Assert.Single(queue.Messages));
        }

        [Fact]
        public void ASavedQueueIsReloadedWithItsItems()
        {
            string queueFile = QueueFile();
            PlainHTTPClientMessageQueue queue = PlainHTTPClientMessageQueue.CreateInstance(queueFile);
            queue.Enqueue(LogItem("kept", PlainHTTPLogMessageQueueItem.LoggingService.ScanAccounts));
            // Save writes the queue to the file that CreateInstance reads back on the next line.
            queue.Save(queueFile);

            PlainHTTPClientMessageQueue reloaded = PlainHTTPClientMessageQueue.CreateInstance(queueFile);

            var item = Assert.IsType<PlainHTTPLogMessageQueueItem>(Assert.Single(reloaded.Messages));
            Assert.Equal("kept", item.Bag[ParameterType.Message]);
            Assert.Equal(PlainHTTPLogMessageQueueItem.LoggingService.ScanAccounts, item.ServiceName);

            reloaded.Flush(queueFile);
            server.WaitForMessages("Logging/ScanAccounts", 1);
            // The message reaching the server doesn't mean the file has been rewritten yet. The
            // pause gives the flush time to finish before the file is reloaded and expected to be
            // empty.
            Thread.Sleep(500);
            Assert.Empty(PlainHTTPClientMessageQueue.CreateInstance(queueFile).Messages);
        }
    }
}
