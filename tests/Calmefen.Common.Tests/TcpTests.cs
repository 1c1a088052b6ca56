/*
 * Tests TcpConnector in its client and server roles, AdvServer's sync mode, and how the connectors
 * handle frames that arrive split or slowly. A TcpConnector message is a four-byte length from
 * BitConverter followed by the body. TcpFramingTests writes such frames from raw sockets in timed
 * pieces, and builds Melsec frames for AdvClient and AdvServer. Each test builds its own
 * connectors and closes them at the end, and WaitUntil polls the state that event handlers record
 * under locks or with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calmefen.Common.Communication;
using Calmefen.Common.Communication.PLC;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class TcpConnectorTests : IDisposable
    {
        readonly int port = TestUtil.FreePort();
        readonly TcpConnector server = new TcpConnector { Mode = eConnectionMode.Server };
        readonly TcpConnector client = new TcpConnector { Mode = eConnectionMode.Client, IpAddress = "127.0.0.1" };
        /// <summary>
        /// Both lists store the source strings that the server reports, one entry per event.
        /// </summary>
        readonly List<string> serverConnected = new List<string>(), serverDisconnected = new List<string>();
        readonly List<byte[]> serverReceived = new List<byte[]>(), clientReceived = new List<byte[]>();
        string serverSource;
        bool clientConnected;

        public TcpConnectorTests()
        {
            server.PortNo = client.PortNo = port;
            server.Connected += s => { lock (serverConnected) serverConnected.Add(s); };
            server.Disconnected += s => { lock (serverDisconnected) serverDisconnected.Add(s); };
            // The source and the data are stored under one lock, so serverSource always belongs to
            // the latest message added.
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
            // The server opens first, then the wait covers the client's Connected event and
            // IsConnected on both ends.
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
            // DataReceived reports the same source string as Connected, which is what lets Send
            // address that client below.
            Assert.Equal(serverConnected[0], serverSource);

            Assert.True(server.Send(serverSource, new byte[] { 4, 5 }));
            Assert.True(server.Send(new byte[] { 6 }));
            // A source no client has connected from makes Send return false and sends nothing.
            Assert.False(server.Send("127.0.0.1:1", new byte[] { 7 }));
            TestUtil.WaitUntil(() => { lock (clientReceived) return clientReceived.Count == 2; }, "client DataReceived");
            Assert.Equal(new byte[] { 4, 5 }, clientReceived[0]);
            Assert.Equal(new byte[] { 6 }, clientReceived[1]);

            client.Close();
            Assert.False(client.IsConnected);
            TestUtil.WaitUntil(() => { lock (serverDisconnected) return serverDisconnected.Count == 1; }, "server Disconnected");
            // The server's IsConnected drops to false once its only client has gone.
            TestUtil.WaitUntil(() => !server.IsConnected, "server IsConnected false");
        }

        [Fact]
        public void LargeMessage_ArrivesWholeWithinTheDefaultTimeout()
        {
            var logs = new List<string>();
            server.LogEvent += l => { lock (logs) logs.Add(l); };
            Connect();
            // 200000 bytes, each (i*7) cut to a byte, so any lost or reordered chunk would change
            // the content. Timeout is left at its default.
            var body = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();

            Assert.True(client.Send(body));

            TestUtil.WaitUntil(() => { lock (serverReceived) return serverReceived.Count == 1; }, "large message");
            Assert.Equal(body, serverReceived[0]);
            // The body must arrive whole, with no log line starting with "ERROR".
            lock (logs) Assert.DoesNotContain(logs, l => l.StartsWith("ERROR"));
        }

        [Fact]
        public void Client_ConnectsByItselfOnceTheServerStarts()
        {
            // With a 200 ms Timeout and no server yet, the client is still disconnected after 300
            // ms. It then connects without another Open call once the server starts.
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
            // In this mode Connected passes the accepted TcpClient as its second argument, and
            // ReadData needs it.
            server.Connected += (s, c, source) => accepted = (TcpClient)c;
            try
            {
                server.Open();
                client.Open();
                TestUtil.WaitUntil(() => accepted != null && client.IsConnected, "sync-mode connection");

                Assert.True(client.SendData(new byte[] { 10, 20, 30, 40, 50 }));

                // ReadData returns exactly the requested byte count from the stream whatever the
                // send boundaries were, so one 5-byte send is read as 3 bytes and then 2.
                Assert.Equal(new byte[] { 10, 20, 30 }, server.ReadData(accepted, 3, 10000));
                Assert.Equal(new byte[] { 40, 50 }, server.ReadData(accepted, 2, 10000));
                // When nothing is left to read, ReadData returns null after its 300 ms timeout.
                Assert.Null(server.ReadData(accepted, 1, 300));
            }
            finally
            {
                client.Close();
                server.Close();
            }
        }
    }

    /// <summary>Peers written with raw sockets, so that frames can arrive split or slowly.</summary>
    public class TcpFramingTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a port, which the tests read from LocalEndpoint after
        /// Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<byte[]> received = new List<byte[]>();
        /// <summary>
        /// The event handlers increment these counters with Interlocked while the WaitUntil lambdas
        /// read them.
        /// </summary>
        int connects, disconnects;
        TcpConnector connector;

        public void Dispose()
        {
            if (connector != null) connector.Close();
            listener.Stop();
        }

        /// <summary>
        /// Prefixes the body with its length as four bytes in machine order, for example
        /// Frame(1,2,3) gives 3,0,0,0,1,2,3 on a little-endian machine.
        /// </summary>
        static byte[] Frame(params byte[] body)
        {
            return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
        }

        /// <summary>A body over a MaxDataLength of 8 whose first bytes read as a header for "hi".</summary>
        static readonly byte[] OversizedFrame = Frame(Frame(104, 105).Concat(new byte[4]).ToArray());

        /// <summary>
        /// Writes the bytes in pieces with a pause between them, so the reader gets them in separate reads;
        /// stops when the reader has dropped the connection.
        /// </summary>
        static void WriteInPieces(Stream stream, byte[] bytes, int pieceLength, int pauseMs)
        {
            // An IOException from a dropped link ends the writing quietly, because some tests
            // expect the reader to hang up mid-frame.
            try
            {
                // Piece lengths are capped at what remains, so 7 bytes in 2-byte pieces are
                // written as 2, 2, 2 and 1.
                for (int i = 0; i < bytes.Length; i += pieceLength)
                {
                    if (i > 0) Thread.Sleep(pauseMs);
                    stream.Write(bytes, i, Math.Min(pieceLength, bytes.Length - i));
                }
            }
            catch (IOException) { }
        }

        /// <summary>Sends the header whole, then the body a byte at a time, slower than a Timeout of 500 ms.</summary>
        static void SendSlowBody(TcpClient peer, byte[] header, int bodyLength)
        {
            peer.GetStream().Write(header, 0, header.Length);
            // One byte every 150 ms makes 8 bytes take about 1050 ms, well over the 500 ms Timeout
            // set in Open.
            WriteInPieces(peer.GetStream(), new byte[bodyLength], 1, 150);
        }

        void Open(eConnectionMode mode, int port)
        {
            // Timeout 500 and MaxDataLength 8 are the limits that SendSlowBody and OversizedFrame
            // are built to break.
            connector = new TcpConnector { Mode = mode, IpAddress = "127.0.0.1", PortNo = port, Timeout = 500, MaxDataLength = 8 };
            connector.DataReceived += (s, d) => { lock (received) received.Add(d); };
            connector.Connected += s => Interlocked.Increment(ref connects);
            connector.Disconnected += s => Interlocked.Increment(ref disconnects);
            connector.Open();
        }

        TcpClient Accept()
        {
            // In client mode the connector dials the listener, so the test waits for the pending
            // connection, accepts it, and then waits until the connector sees itself connected.
            TestUtil.WaitUntil(listener.Pending, "a connection from the client");
            var peer = listener.AcceptTcpClient();
            TestUtil.WaitUntil(() => connector.IsConnected, "the client's Connected state");
            return peer;
        }

        TcpClient ConnectTo(int port, int connected)
        {
            var peer = new TcpClient("127.0.0.1", port) { NoDelay = true };
            // In server mode the peer dials the connector, and the count passed in is the number
            // of Connected events expected by then.
            TestUtil.WaitUntil(() => connects == connected, "the server's Connected event");
            return peer;
        }

        void CheckSplitAndOversized(TcpClient peer)
        {
            // Frame(1,2,3) goes out in 2-byte pieces 300 ms apart, so the length prefix comes in
            // two reads and the body in two more, yet exactly one message must come out.
            WriteInPieces(peer.GetStream(), Frame(1, 2, 3), 2, 300);
            TestUtil.WaitUntil(() => { lock (received) return received.Count == 1; }, "the split message");
            Assert.Equal(new byte[] { 1, 2, 3 }, received[0]);

            // The outer length is 10, over the limit of 8. The link must drop, and the inner bytes
            // must not surface as a second message, which Assert.Single checks.
            peer.GetStream().Write(OversizedFrame, 0, OversizedFrame.Length);
            TestUtil.WaitUntil(() => disconnects == 1, "Disconnected after an oversized body");
            lock (received) Assert.Single(received);
        }

        [Fact]
        public void Client_ReassemblesASplitHeaderAndDropsTheLinkOnAnOversizedOrSlowBody()
        {
            listener.Start();
            Open(eConnectionMode.Client, ((IPEndPoint)listener.LocalEndpoint).Port);
            using (var peer = Accept())
            {
                peer.NoDelay = true;
                CheckSplitAndOversized(peer);
            }

            // After each drop the connector dials again by itself, so every Accept gets a new
            // connection and disconnects counts up to 2.
            using (var peer = Accept())
            {
                SendSlowBody(peer, BitConverter.GetBytes(8), 8);
                TestUtil.WaitUntil(() => disconnects == 2, "Disconnected after a body slower than Timeout");
            }

            // Waits for a third connection and closes while connected.
            using (Accept())
                connector.Close();
        }

        [Fact]
        public void Server_ReassemblesASplitHeaderAndDropsAClientOnAnOversizedOrSlowBody()
        {
            int port = TestUtil.FreePort();
            Open(eConnectionMode.Server, port);
            using (var peer = ConnectTo(port, 1))
                CheckSplitAndOversized(peer);

            // A second peer, so two Connected events are expected in total.
            using (var peer = ConnectTo(port, 2))
            {
                SendSlowBody(peer, BitConverter.GetBytes(8), 8);
                TestUtil.WaitUntil(() => disconnects == 2, "Disconnected after a body slower than Timeout");
            }
        }

        [Fact]
        public void AdvClient_ReassemblesASplitHeader()
        {
            listener.Start();
            var client = new AdvClient
            {
                IpAddress = "127.0.0.1", PortNo = ((IPEndPoint)listener.LocalEndpoint).Port, HeaderLength = 9,
                HeaderParser = new Melsec_3E4E_Binary_HeaderParser(), BodyParser = new Melsec_3E4E_Binary_ReplyBodyParser()
            };
            MelsecReplyBody reply = null;
            client.DataReceived += (header, body) => reply = (MelsecReplyBody)body;
            try
            {
                client.Open();
                TestUtil.WaitUntil(listener.Pending, "a connection from the AdvClient");
                using (var peer = listener.AcceptTcpClient())
                {
                    peer.NoDelay = true;
                    // The first two bytes are the complete code, and only 7,0 is left as
                    // DataBlocks.
                    var body = new byte[] { 0, 0, 7, 0 };
                    var header = new Melsec_3E4E_Binary_HeaderParser().Compose(
                        new MelsecHeader { FrameType = eProtocolType.Mitsubishi_3E, DataLength = (ushort)body.Length }, true);
                    // 13 bytes in 4-byte pieces arrive as 4, 4, 4 and 1. The 9-byte header spans
                    // three reads and shares the third with the first three body bytes.
                    WriteInPieces(peer.GetStream(), header.Concat(body).ToArray(), 4, 300);

                    TestUtil.WaitUntil(() => reply != null, "the split reply");
                    Assert.Equal(new byte[] { 7, 0 }, reply.DataBlocks);
                    Assert.True(client.IsConnected);
                    // Closed while connected: Mono can crash when it aborts a thread that is
                    // waiting to reconnect.
                    client.Close();
                }
            }
            finally
            {
                // Runs even after the Close above, so it covers a failed assertion and a repeated
                // call.
                client.Close();
            }
        }

        [Fact]
        public void AdvServer_DropsAClientWhoseBodyIsSlowerThanTimeout()
        {
            int port = TestUtil.FreePort();
            // An AdvServer with a 500 ms Timeout that reads 9-byte 3E headers and parses request
            // bodies.
            var server = new AdvServer
            {
                PortNo = port, Timeout = 500, HeaderLength = 9,
                HeaderParser = new Melsec_3E4E_Binary_HeaderParser(), BodyParser = new Melsec_3E4E_Binary_RequestBodyParser()
            };
            // The server's events update the same counters that ConnectTo and the wait below read.
            server.Connected += (s, c, source) => Interlocked.Increment(ref connects);
            server.Disconnected += (s, c, source) => Interlocked.Increment(ref disconnects);
            try
            {
                server.Open();
                using (var peer = ConnectTo(port, 1))
                {
                    var header = new Melsec_3E4E_Binary_HeaderParser().Compose(
                        new MelsecHeader { FrameType = eProtocolType.Mitsubishi_3E, DataLength = 8 });
                    SendSlowBody(peer, header, 8);

                    TestUtil.WaitUntil(() => disconnects == 1, "Disconnected after a body slower than Timeout");
                }
            }
            finally
            {
                server.Close();
            }
        }
    }
}
