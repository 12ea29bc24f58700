using System;
using System.IO;
using System.Net;
using System.Threading;
using MellaTor.IdVaultCore.WebServiceWrappers;
using MellaTor.Stubs.Server;
using Xunit;

namespace IdVaultCore.Tests
{
    /// <summary>
    /// Runs the web-services stand-in at the address the ServiceURIRootPath setting names.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Root shared by every test; its port is the one the server listens on, and the
        /// web-service tests set ServiceURIRootPath back to this value.
        /// </summary>
        public const string Root = "http://127.0.0.1:8731/";
        private readonly WebServicesServer server;

        public ServerFixture()
        {
            // A GUID-named folder per fixture, so config files a test drops in never meet files
            // left by an earlier run.
            DataFolder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            server = new WebServicesServer(new Uri(Root).Port, DataFolder);

            File.Delete(LoggingHelper.HttpMessageQueueFilePath);
            LoggingHelper.HttpMessageQueue(LoggingHelper.HttpMessageQueueFilePath).Start();
        }

        public string DataFolder { get; private set; }

        public string[] Messages(string path)
        {
            using (var client = new WebClient())
            {
                // Each logged line is the path, a tab, then the posted body; matching on path plus
                // tab keeps "signon/step1" from also matching a longer path that merely starts
                // with it.
                return Array.FindAll(client.DownloadString(Root + "_test/messages").Split('\n'), m => m.StartsWith(path + "\t"));
            }
        }

        /// <summary>
        /// Waits up to ten seconds for count messages to reach the path.
        /// </summary>
        public string[] WaitForMessages(string path, int count)
        {
            string[] found = Messages(path);
            // 100 polls of 100 ms make the ten seconds; whatever was found is returned even if
            // fewer than count, so callers assert on the result.
            for (int i = 0; i < 100 && found.Length < count; i++)
            {
                Thread.Sleep(100);
                found = Messages(path);
            }
            return found;
        }

        public void SetAnswer(string path, string answer)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.UploadString(Root + "_test/answer", "path=" + Uri.EscapeDataString(path) + "&answer=" + Uri.EscapeDataString(answer));
            }
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

}
