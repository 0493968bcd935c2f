// Stands in for the braviLin server: starts BraviLinServer on 127.0.0.1 (README, "braviLin server").
using System;
using System.IO;

namespace braviLinServer
{
    public static class Program
    {
        /// <summary>Port setting: --port N, else BRAVILIN_SERVER_PORT, else 47811. Data folder: --data DIR, else BRAVILIN_SERVER_DATA, else ./braviLinData.</summary>
        public static int Main(string[] args)
        {
            string port = Option(args, "--port") ?? Environment.GetEnvironmentVariable("BRAVILIN_SERVER_PORT") ?? BraviLinServer.DefaultPort.ToString();
            string data = Option(args, "--data") ?? Environment.GetEnvironmentVariable("BRAVILIN_SERVER_DATA") ?? "braviLinData";

            using (BraviLinServer server = new BraviLinServer(int.Parse(port), Path.GetFullPath(data)))
            {
                server.Start();
                Console.WriteLine("braviLin stand-in on " + server.Url + ", data in " + server.DataFolder + " (Ctrl+C stops)");
                var stop = new System.Threading.ManualResetEvent(false);
                Console.CancelKeyPress += (o, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }

        private static string Option(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
