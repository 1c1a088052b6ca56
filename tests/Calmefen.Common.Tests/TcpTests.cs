using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Calmefen.Common.Communication;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class TcpConnectorTests : IDisposable
    {
        readonly int port = TestUtil.FreePort();
        readonly TcpConnector server = new TcpConnector { Mode = eConnectionMode.Server };
        readonly TcpConnector client = new TcpConnector { Mode = eConnectionMode.Client, IpAddress = "127.0.0.1" };
        readonly List<string> serverConnected = new List<string>(), serverDisconnected = new List<string>();
        readonly List<byte[]> serverReceived = new List<byte[]>(), clientReceived = new List<byte[]>();
        string serverSource;
        bool clientConnected;

        public TcpConnectorTests()
        {
            server.PortNo = client.PortNo = port;
            server.Connected += s => { lock (serverConnected) serverConnected.Add(s); };
            server.Disconnected += s => { lock (serverDisconnected) serverDisconnected.Add(s); };
            server.DataReceived += (s, d) => { lock (serverReceived) { serverSource = s; serverReceived.Add(d); } };
            client.Connected += s => clientConnected = true;
            client.DataReceived += (s, d) => { lock (clientReceived) clientReceived.Add(d); };
        }

        public void Dispose()
        {
            client.Close();
            server.Close();
        }

        void Connect()
        {
            server.Open();
            client.Open();
            TestUtil.WaitUntil(() => clientConnected && server.IsConnected && client.IsConnected, "connection");
        }

        [Fact]
        public void ServerAndClient_ExchangeLengthPrefixedMessages()
        {
            Assert.False(client.IsConnected);
            Connect();
            TestUtil.WaitUntil(() => { lock (serverConnected) return serverConnected.Count == 1; }, "server Connected");

            Assert.True(client.Send(new byte[] { 1, 2, 3 }));
            TestUtil.WaitUntil(() => { lock (serverReceived) return serverReceived.Count == 1; }, "server DataReceived");
            Assert.Equal(new byte[] { 1, 2, 3 }, serverReceived[0]);
            Assert.Equal(serverConnected[0], serverSource);

            Assert.True(server.Send(serverSource, new byte[] { 4, 5 }));
            Assert.True(server.Send(new byte[] { 6 }));
            Assert.False(server.Send("127.0.0.1:1", new byte[] { 7 }));
            TestUtil.WaitUntil(() => { lock (clientReceived) return clientReceived.Count == 2; }, "client DataReceived");
            Assert.Equal(new byte[] { 4, 5 }, clientReceived[0]);
            Assert.Equal(new byte[] { 6 }, clientReceived[1]);

            client.Close();
            Assert.False(client.IsConnected);
            TestUtil.WaitUntil(() => { lock (serverDisconnected) return serverDisconnected.Count == 1; }, "server Disconnected");
            TestUtil.WaitUntil(() => !server.IsConnected, "server IsConnected false");
        }

        [Fact]
        public void LargeMessage_ArrivesWholeWithinTheDefaultTimeout()
        {
            var logs = new List<string>();
            server.LogEvent += l => { lock (logs) logs.Add(l); };
            Connect();
            var body = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();

            Assert.True(client.Send(body));

            TestUtil.WaitUntil(() => { lock (serverReceived) return serverReceived.Count == 1; }, "large message");
            Assert.Equal(body, serverReceived[0]);
            lock (logs) Assert.DoesNotContain(logs, l => l.StartsWith("ERROR"));
        }

        [Fact]
        public void Client_ConnectsByItselfOnceTheServerStarts()
        {
            client.Timeout = 200;
            client.Open();
            System.Threading.Thread.Sleep(300);
            Assert.False(client.IsConnected);

            server.Open();

            TestUtil.WaitUntil(() => client.IsConnected && server.IsConnected, "late connection");
            Assert.True(client.Send(new byte[] { 9 }));
            TestUtil.WaitUntil(() => { lock (serverReceived) return serverReceived.Count == 1; }, "message after reconnect");
        }
    }

    public class AdvSyncModeTests
    {
        [Fact]
        public void SyncModeServer_LetsTheCallerReadWhatTheClientSends()
        {
            int port = TestUtil.FreePort();
            var server = new AdvServer { PortNo = port, UseSyncMode = true };
            var client = new AdvClient { IpAddress = "127.0.0.1", PortNo = port, UseSyncMode = true };
            TcpClient accepted = null;
            server.Connected += (s, c, source) => accepted = (TcpClient)c;
            try
            {
                server.Open();
                client.Open();
                TestUtil.WaitUntil(() => accepted != null && client.IsConnected, "sync-mode connection");

                Assert.True(client.SendData(new byte[] { 10, 20, 30, 40, 50 }));

                Assert.Equal(new byte[] { 10, 20, 30 }, server.ReadData(accepted, 3, 10000));
                Assert.Equal(new byte[] { 40, 50 }, server.ReadData(accepted, 2, 10000));
                Assert.Null(server.ReadData(accepted, 1, 300));
            }
            finally
            {
                client.Close();
                server.Close();
            }
        }
    }
}
