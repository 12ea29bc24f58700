// Stand-in for the maker's web services (partner and CGPS configuration, DNSSEC data, logging,
// problem-site reports, tracking, subscriptions): an HttpListener on 127.0.0.1 at a given port.
// It keeps every message it receives, which a test reads back from "_test/messages", answers
// "Success" where the client expects it, serves configurations from files in its data folder,
// and, being a billing service, answers every subscription question unpaid unless a test's own
// call to "_test/answer" sets another answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.WebClientServices;

namespace MellaTor.Stubs.Server
{
    public class WebServicesServer : IDisposable
    {
        private enum AnswerKind
        {
            Plain,
            Response,
            EncryptedResponse
        }

        private class Endpoint
        {
            public AnswerKind Kind;
            public string Answer;
            public string DataFile;
        }

        /// <summary>
        /// What each service answers until a test sets another answer. Any other path answers
        /// "Success".
        /// </summary>
        private static readonly Dictionary<string, Endpoint> endpoints = new Dictionary<string, Endpoint>(StringComparer.OrdinalIgnoreCase)
        {
            { "Configuration/ConfigFetcher", new Endpoint { Kind = AnswerKind.EncryptedResponse, DataFile = "AldeVioServiceConfig.xml" } },
            { "Configuration/CGPSConfigFetcher", new Endpoint { Kind = AnswerKind.EncryptedResponse, DataFile = "CGPSConfig.xml" } },
            { "Configuration/DnssecData", new Endpoint { Kind = AnswerKind.EncryptedResponse, DataFile = "DnssecInfoResults.xml" } },
            { "Subscription/SubscriptionStatus", new Endpoint { Kind = AnswerKind.EncryptedResponse, Answer = "NOACCT" } },
            { "Subscription/SubscriberCodeUsage", new Endpoint { Kind = AnswerKind.EncryptedResponse, Answer = "False" } },
            { "Subscription/IDServiceProductType", new Endpoint { Kind = AnswerKind.Response, Answer = "NONE" } },
            { "Subscription/UpdateSubscription", new Endpoint { Kind = AnswerKind.Plain, Answer = "Failed: no paid subscription" } },
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly List<string> messages = new List<string>();
        private readonly Dictionary<string, string> answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Thread listenerThread;

        public WebServicesServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            listenerThread = new Thread(Listen) { IsBackground = true };
            listenerThread.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Write(context.Response, 500, ex.Message);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Trim('/');
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            if (path == "_test/messages")
            {
                lock (messages)
                {
                    Write(context.Response, 200, string.Join("\n", messages.ToArray()));
                }
                return;
            }

            if (path == "_test/answer")
            {
                var form = HttpUtility.ParseQueryString(body);
                lock (answers)
                {
                    answers[form["path"]] = form["answer"];
                }
                Write(context.Response, 200, "Success");
                return;
            }

            lock (messages)
            {
                messages.Add(path + "\t" + ReadParameters(request, body));
            }

            Endpoint endpoint;
            if (!endpoints.TryGetValue(path, out endpoint))
            {
                endpoint = new Endpoint { Kind = AnswerKind.Plain, Answer = "Success" };
            }

            string answer;
            lock (answers)
            {
                if (!answers.TryGetValue(path, out answer))
                {
                    answer = endpoint.DataFile == null ? endpoint.Answer : ReadDataFile(endpoint.DataFile);
                }
            }

            switch (endpoint.Kind)
            {
                case AnswerKind.Plain:
                    Write(context.Response, 200, answer);
                    break;
                case AnswerKind.Response:
                    WriteResponse(context.Response, new HTTPServiceOperationResponse { ResponseObjectString = answer });
                    break;
                default:
                    long ticks = DateTime.Now.Ticks;
                    WriteResponse(context.Response, answer == null
                        ? new HTTPServiceOperationEncryptedResponse { ResponseErrorException = "No data for " + path }
                        : new HTTPServiceOperationEncryptedResponse { EncryptedTime = ticks, ResponseObjectString = EncryptedPropertyBag.Encrypt(answer, ticks) });
                    break;
            }
        }

        /// <summary>
        /// The request's values as "name=value" pairs: the encrypted bag when the request has one,
        /// else its query string and body.
        /// </summary>
        private static string ReadParameters(HttpListenerRequest request, string body)
        {
            string encryptedData = request.Headers["EncryptedData"];
            if (encryptedData == null)
            {
                return (request.Url.Query.TrimStart('?') + (body.Length > 0 ? "&" + body : string.Empty)).Trim('&');
            }

            Dictionary<string, string> values = EncryptedPropertyBag.GetDecryptedData(encryptedData, long.Parse(request.Headers["EncryptedTime"]));
            return string.Join("&", values.Select(pair => pair.Key + "=" + HttpUtility.UrlEncode(pair.Value)).ToArray());
        }

        private string ReadDataFile(string fileName)
        {
            string filePath = Path.Combine(dataFolder, fileName);
            return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
        }

        private static void WriteResponse(HttpListenerResponse response, HTTPServiceOperationResponse value)
        {
            XmlSerializer serializer = new XmlSerializer(value.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                Write(response, 200, writer.ToString());
            }
        }

        private static void Write(HttpListenerResponse response, int statusCode, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            response.StatusCode = statusCode;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.OutputStream.Close();
        }
    }
}
