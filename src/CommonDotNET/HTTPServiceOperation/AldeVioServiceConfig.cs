/*
 * Holds a partner site's recording settings as serializable data. For the sign-on, registration
 * and password pages it keeps the field XPaths and the XPath of the element that ends recording.
 * The sign-on and registration pages also have a URL, and the sign-on page has a checkbox XPath.
 * CGPSConfig and DnssecInfoResults are empty serializable types.
 */
using System;
using System.Collections.Generic;

namespace MellaTor.CommonDotNET.HTTPServiceOperation
{
    /// <summary>
    /// A partner's web site configuration: the pages whose fields the listeners record.
    /// </summary>
    [Serializable]
    public class AldeVioServiceConfig
    {
        public enum SubscriptionStatus
        {
            None,
            NoAcct,
            Active,
            Can90D,
            Cancel
        }

        public string SignOnPageUrl { get; set; }
        public List<string> SignOnPageXPathElements { get; set; }
        public string SignOnPageEndRecordingElementXPath { get; set; }
        public string SignOnPageChechboxXPath { get; set; }

        public string RegistrationPageUrl { get; set; }
        public List<string> RegistrationPageXPathElements { get; set; }
        public string RegistrationPageEndRecordingElementXPath { get; set; }

        public List<string> PasswordPageXPathElements { get; set; }
        public string PasswordPageEndRecordingElementXPath { get; set; }
    }

    [Serializable]
    public class CGPSConfig
    {
    }

    [Serializable]
    public class DnssecInfoResults
    {
    }
}
