using System;
using System.Xml.Serialization;
using MellaTor.CommonDotNET.WebClientServices;

namespace MellaTor.CommonDotNET.HTTPServiceOperation
{
    /// <summary>
    /// A web service's answer, read with XmlSerializer. DigestedResponseObject holds what the
    /// operation made of ResponseObjectString and never travels.
    /// </summary>
    [Serializable]
    public class HTTPServiceOperationResponse
    {
        public string ResponseErrorException { get; set; }

        public string ResponseObjectString { get; set; }

        [XmlIgnore]
        public object DigestedResponseObject { get; set; }
    }

    /// <summary>
    /// An answer whose ResponseObjectString is encrypted for EncryptedTime, the way
    /// EncryptedPropertyBag encrypts a request.
    /// </summary>
    [Serializable]
    public class HTTPServiceOperationEncryptedResponse : HTTPServiceOperationResponse
    {
        public long EncryptedTime { get; set; }

        public string GetDecrytpedResponseObjectString()
        {
            return EncryptedPropertyBag.Decrypt(ResponseObjectString, EncryptedTime);
        }
    }
}
