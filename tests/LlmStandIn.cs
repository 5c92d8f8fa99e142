using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Aurora.Tests
{
    [CollectionDefinition("LLM stand-in")]
    public sealed class LlmStandInCollection : ICollectionFixture<LlmStandIn>
    {
    }

    /// <summary>One LLM stand-in server for the tests of its collection, on a free port of this machine.</summary>
    public sealed class LlmStandIn : IDisposable
    {
        public const string ApiKey = "stand-in-key";
        /// <summary>
        /// Static, like Port and Url, so tests reach the server without taking the fixture in their
        /// constructor.
        /// </summary>
        private static Process _server;

        public static int Port { get; private set; }

        public static string Url => "http://127.0.0.1:" + Port;

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is released again before it is
            // returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public LlmStandIn()
        {
            int port = FreePort();
            _server = Process.Start(Processes.Mono("LlmServer.exe", port + " --key " + ApiKey + " --ollama-model llama3.2"));
            // Makes up to 100 attempts 100 ms apart, about 10 s in all; a refused connection
            // throws SocketException, and the loop tries again.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                        Port = port;
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The LLM stand-in server did not start.");
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }
    }
}
