/*
 * Tests a named-pipe server and client. The constructor gives both the same unique pipe name,
 * hooks recorders to their events, opens both, and waits until each side reports the connection.
 * Each test then sends data and polls the recorded lists. Event handlers and the polling test
 * thread share those lists, so both take a lock on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calmefen.Common.Communication;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class PipeTests : IDisposable
    {
        readonly PipeServer server = new PipeServer();
        readonly PipeClient client = new PipeClient();
        readonly List<byte[]> serverReceived = new List<byte[]>(), clientReceived = new List<byte[]>();
        readonly List<string> serverLogs = new List<string>();
        Stream serverStream, disconnectedStream;
        bool clientConnected;

        public PipeTests()
        {
            // A GUID in the name keeps every test instance on its own pipe.
            server.PipeName = client.PipeName = "calmefen_" + Guid.NewGuid().ToString("N");
            server.Connected += (s, stream) => serverStream = stream;
            server.Disconnected += (s, stream) => disconnectedStream = stream;
            server.DataReceived += (s, stream, data) => { lock (serverReceived) serverReceived.Add(data); };
            server.LogEvent += (s, log) => { lock (serverLogs) serverLogs.Add(log); };
            client.Connected += stream => clientConnected = true;
            client.DataReceived += data => { lock (clientReceived) clientReceived.Add(data); };

            server.Open(0);
            client.Open();
            // All three conditions must hold: the client's Connected event has fired, the client
            // reports IsConnected, and the server's Connected event has stored its stream.
            TestUtil.WaitUntil(() => clientConnected && client.IsConnected && serverStream != null, "pipe connection");
        }

        public void Dispose()
        {
            client.Close();
            server.Close();
        }

        [Fact]
        public void ServerAndClient_ExchangeMessages()
        {
            Assert.True(client.SendData(new byte[] { 1, 2, 3, 4, 5 }));
            TestUtil.WaitUntil(() => { lock (serverReceived) return serverReceived.Count == 1; }, "server DataReceived");
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, serverReceived[0]);

            // Sending with the stream targets that one client, and the overload without a stream
            // also reaches it. The client then records both messages in order.
            Assert.True(server.SendData(serverStream, new byte[] { 6, 7 }));
            Assert.True(server.SendData(new byte[] { 8 }));
            TestUtil.WaitUntil(() => { lock (clientReceived) return clientReceived.Count == 2; }, "client DataReceived");
            Assert.Equal(new byte[] { 6, 7 }, clientReceived[0]);
            Assert.Equal(new byte[] { 8 }, clientReceived[1]);

            client.Close();
            Assert.False(client.IsConnected);
            // Disconnected must hand back the same stream object that Connected gave, which the
            // reference comparison checks.
            TestUtil.WaitUntil(() => disconnectedStream == serverStream, "server Disconnected");
        }

        [Fact]
        public void MessageOverMaxDataLength_IsLoggedAndDropsTheClient()
        {
            // With a limit of 4 bytes, the 8-byte message below is over length.
            server.MaxDataLength = 4;

            // The server may drop the client before the body is written, so the send's result varies.
            client.SendData(new byte[8]);

            // The log line carries the rejected length, 8.
            TestUtil.WaitUntil(() => { lock (serverLogs) return serverLogs.Exists(l => l.Contains("over length limit. Len=8")); }, "length log");
            TestUtil.WaitUntil(() => disconnectedStream == serverStream, "server Disconnected");
            // The oversized message never reaches DataReceived.
            lock (serverReceived) Assert.Empty(serverReceived);
        }
    }
}
