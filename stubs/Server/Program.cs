// Runs the stand-in for the maker's web services until Enter is pressed (or, with no console
// input, until the process is stopped). Usage: Server.exe <port> <data folder>
using System;
using System.Threading;

namespace MellaTor.Stubs.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8731;
            string dataFolder = args.Length > 1 ? args[1] : Environment.CurrentDirectory;
            using (new WebServicesServer(port, dataFolder))
            {
                Console.WriteLine("Web services stand-in listening on http://127.0.0.1:{0}/, data in {1}", port, dataFolder);
                if (Console.IsInputRedirected || Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
