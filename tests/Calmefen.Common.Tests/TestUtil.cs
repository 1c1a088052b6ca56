using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Several tests swap Console.Out or share static loggers, so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calmefen.Common.Tests
{
    static class TestUtil
    {
        /// <summary>Polls the condition until it holds; fails the test after a generous deadline.</summary>
        public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "calmefen_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
