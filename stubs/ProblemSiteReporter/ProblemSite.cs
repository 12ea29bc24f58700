// Stand-in for the client of the maker's problem-site report service. It posts to the web-services
// stand-in (stubs/Server) at Url: AllowSendPSR asks whether a site's report is wanted (an empty
// answer declines), Report sends the report's parameters.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace MellaTor.IdVaultCore.ProblemSiteReporter
{
    public class LoggingParametersBag
    {
        public string[] LogParams { get; set; }
    }

    public class ProblemSite
    {
        public string Url { get; set; }

        public string AllowSendPSR(string databaseId)
        {
            NameValueCollection values = new NameValueCollection();
            values["databaseId"] = databaseId;
            return Post("AllowSendPSR", values);
        }

        public void Report(LoggingParametersBag bag)
        {
            NameValueCollection values = new NameValueCollection();
            for (int i = 0; i < bag.LogParams.Length; i++)
            {
                if (bag.LogParams[i] != null)
                    values["p" + i] = bag.LogParams[i];
            }
            Post("Report", values);
        }

        private string Post(string operation, NameValueCollection values)
        {
            using (WebClient client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(Url + "?op=" + operation, values));
            }
        }
    }
}
