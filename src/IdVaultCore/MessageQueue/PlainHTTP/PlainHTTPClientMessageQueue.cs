/*
 * A plain-HTTP message queue that loads itself from a binary file, or creates a new queue when
 * loading is not possible. Its Save override checks the path and, unlike the base class, lets
 * serialization errors reach the caller.
 */
using System;
using System.Xml.Serialization;
using MellaTor.CommonDotNET.Utils;
using System.Diagnostics;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.MessageQueue.PlainHTTP
{
    [Serializable]
    public class PlainHTTPClientMessageQueue : ClientMessageQueueBase
    {

        public static PlainHTTPClientMessageQueue CreateInstance(string queueFilePath)
        {
            Trace.WriteLine("In PlainHTTPClientMessageQueue.CreateInstance()");
            ArgumentHelper.CheckNotNullOrEmpty("queueFilePath", queueFilePath);
            return IO.BinaryDeserializeOrCreate<PlainHTTPClientMessageQueue>(queueFilePath);
        }

        /// <summary>
        /// An empty or null path throws here; Save passes errors on to its caller, while Flush
        /// still swallows them.
        /// </summary>
        protected override void SaveInternal(string queueFilePath)
        {
            ArgumentHelper.CheckNotNullOrEmpty("queueFilePath", queueFilePath);
            IO.BinarySerialize(this, queueFilePath);            
        }

    }
}
