using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Aurora.Tests
{
    /// <summary>One LLM stand-in server for the whole test run, on a free port of this machine.</summary>
    internal static class LlmStandIn
    {
        public const string ApiKey = "stand-in-key";
        private static readonly Lazy<int> LazyPort = new Lazy<int>(Start);

        public static int Port => LazyPort.Value;

        public static string Url => "http://127.0.0.1:" + Port;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int Start()
        {
            int port = FreePort();
            var server = Process.Start(Processes.Mono("LlmServer.exe", port + " --key " + ApiKey + " --ollama-model llama3.2"));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { try { server.Kill(); } catch { } };
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                        return port;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The LLM stand-in server did not start.");
        }
    }
}
