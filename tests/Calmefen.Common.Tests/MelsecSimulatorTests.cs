/*
 * Tests a Melsec simulator over loopback TCP. Each test calls Start with a frame type, which puts
 * the simulator on a free port and connects an AdvClient that uses the binary 3E/4E parsers.
 * Request builds a request body and header, sends them, and waits for the reply that the client's
 * DataReceived handler has queued. The reply queue is shared between that handler and the polling
 * test thread, so both sides lock it. Dispose closes the client and stops the simulator after
 * every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Calmefen.Common.Communication;
using Calmefen.Common.Communication.PLC;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class MelsecSimulatorTests : IDisposable
    {
        /// <summary>
        /// A fresh loopback port for each test instance, because xUnit builds a new instance for
        /// every test.
        /// </summary>
        readonly int port = TestUtil.FreePort();
        readonly MelsecSimulator simulator = new MelsecSimulator();
        readonly AdvClient client = new AdvClient { IpAddress = "127.0.0.1" };
        /// <summary>
        /// Request dequeues one reply per request in FIFO order, so an unread extra reply would be
        /// returned to the next request.
        /// </summary>
        readonly Queue<Tuple<MelsecHeader, MelsecReplyBody>> replies = new Queue<Tuple<MelsecHeader, MelsecReplyBody>>();

        /// <summary>
        /// Must run once before any Request. Request reads simulator.FrameType, so every header it
        /// sends matches the frame the simulator was started with.
        /// </summary>
        void Start(eProtocolType frame)
        {
            simulator.FrameType = frame;
            simulator.PortNoList = new List<int> { port };
            simulator.Start();

            client.PortNo = port;
            // The client reads this many bytes before it parses a header: 13 for a 4E frame and 9
            // for a 3E frame.
            client.HeaderLength = frame == eProtocolType.Mitsubishi_4E ? 13 : 9;
            client.HeaderParser = new Melsec_3E4E_Binary_HeaderParser();
            client.BodyParser = new Melsec_3E4E_Binary_ReplyBodyParser();
            // The casts require the header and reply parsers set above to produce MelsecHeader and
            // MelsecReplyBody objects.
            client.DataReceived += (header, body) => { lock (replies) replies.Enqueue(Tuple.Create((MelsecHeader)header, (MelsecReplyBody)body)); };
            client.Open();
            // Waits for the connection so that the first Request does not send on a closed link.
            TestUtil.WaitUntil(() => client.IsConnected, "connection to the simulator");
        }

        public void Dispose()
        {
            client.Close();
            simulator.Stop();
        }

        /// <summary>With splitAt, the frame goes out in two writes with a pause between them.</summary>
        Tuple<MelsecHeader, MelsecReplyBody> Request(ushort command, ushort subCommand, byte[] dataBlocks, ushort serialNo = 0, int splitAt = 0)
        {
            var body = new Melsec_3E4E_Binary_RequestBodyParser().Compose(
                new MelsecRequestBody { CpuMonitoringTimer = 16, Command = command, SubCommand = subCommand, DataBlocks = dataBlocks });
            // DataLength is the body's byte count. PCNo and DestModuleIONo are fixed here, and the
            // unknown-command test expects the 0x03FF to come back in the error info.
            var header = new Melsec_3E4E_Binary_HeaderParser().Compose(new MelsecHeader
            {
                FrameType = simulator.FrameType, SerialNo = serialNo, PCNo = 0xFF, DestModuleIONo = 0x03FF, DataLength = (ushort)body.Length
            });
            var frame = header.Concat(body).ToArray();
            // With splitAt set, the first splitAt bytes go out alone and the 300 ms pause makes
            // them arrive in a separate read, so the simulator must join them. With splitAt 0,
            // Skip(0) sends the whole frame at once.
            if (splitAt > 0)
            {
                Assert.True(client.SendData(frame.Take(splitAt).ToArray()));
                System.Threading.Thread.Sleep(300);
            }
            Assert.True(client.SendData(frame.Skip(splitAt).ToArray()));
            // The wait message names the command in hex, for example "reply to 0x0401".
            TestUtil.WaitUntil(() => { lock (replies) return replies.Count > 0; }, "reply to 0x" + command.ToString("X4"));
            lock (replies) return replies.Dequeue();
        }

        /// <summary>
        /// Maps a device name such as "D" to its code and type. Points counts words, unless unit is
        /// Bit, where it counts bits.
        /// </summary>
        static MelsecDeviceDataBlock Block(string device, uint address, ushort points, eUnitType unit = eUnitType.Word)
        {
            return new MelsecDeviceDataBlock
            {
                DeviceCode = MelsecDeviceDataBlock.GetDeviceCode(device), DeviceType = MelsecDeviceDataBlock.GetDeviceType(device),
                Address = address, Points = points, UnitType = unit
            };
        }

        [Fact]
        public void BatchWriteThenBatchRead_ReturnsTheWords()
        {
            Start(eProtocolType.Mitsubishi_3E);
            // Writes the three words D100 to D102.
            var write = Block("D", 100, 3);
            write.WordDataList = new ushort[] { 11, 22, 0xFFFF };

            var written = Request(0x1401, 0, write.Compose());
            Assert.Equal(0, written.Item2.CompleteCode);
            // 0xD0 is the sub-header this test expects on every 3E reply.
            Assert.Equal(0xD0, written.Item1.SubHeader);

            // Reads D99 to D103, one word on each side of the written range, with the header split
            // after 4 bytes. The reply holds 5 words as 10 little-endian bytes: 0,0 for D99, then
            // 11,0 and 22,0, then FF,FF for 0xFFFF, then 0,0 for D103.
            var read = Request(0x0401, 0, Block("D", 99, 5).Compose(), splitAt: 4);
            Assert.Equal(new byte[] { 0, 0, 11, 0, 22, 0, 0xFF, 0xFF, 0, 0 }, read.Item2.DataBlocks);
            // DataLength counts the two-byte complete code along with the 10 data bytes, so 12
            // here.
            Assert.Equal(read.Item2.DataBlocks.Length + 2, read.Item1.DataLength);
        }

        [Fact]
        public void BitUnitBatchWriteThenRead_ReturnsTheBits()
        {
            Start(eProtocolType.Mitsubishi_3E);
            // Subcommand 1 selects bit units. This sets B0x10=1, B0x11=0, B0x12=1.
            var write = Block("B", 0x10, 3, eUnitType.Bit);
            write.BitDataList = new[] { true, false, true };

            Assert.Equal(0, Request(0x1401, 1, write.Compose()).Item2.CompleteCode);

            // Reads B0x0F to B0x13, with two points per byte and the first point in the high
            // nibble. (0,1) gives 0x01, (0,1) gives 0x01, and (0, padding) gives 0x00, so 5 points
            // take 3 bytes.
            var read = Request(0x0401, 1, Block("B", 0x0F, 5, eUnitType.Bit).Compose());
            Assert.Equal(new byte[] { 0x01, 0x01, 0x00 }, read.Item2.DataBlocks);
        }

        [Fact]
        public void BlockWriteThenBlockRead_ReturnsWordAndBitBlocks()
        {
            Start(eProtocolType.Mitsubishi_3E);
            var words = Block("W", 0x100, 2);
            words.WordDataList = new ushort[] { 0x1234, 0x5678 };
            var bits = Block("L", 0, 1);
            // One L point spans 16 bits. Setting bits 1 and 15 makes the word 0x8002, which is
            // sent as bytes 0x02, 0x80.
            bits.BitDataList = Enumerable.Range(0, 16).Select(i => i == 1 || i == 15).ToList();
            var write = new MelsecMultiDeviceDataBlock { WordDeviceList = new[] { words }, BitDeviceList = new[] { bits } };

            Assert.Equal(0, Request(0x1406, 0, write.Compose()).Item2.CompleteCode);

            var read = new MelsecMultiDeviceDataBlock { WordDeviceList = new[] { Block("W", 0x100, 2) }, BitDeviceList = new[] { Block("L", 0, 1) } };
            var reply = Request(0x0406, 0, read.Compose());
            // The reply lists the word blocks first, W 0x1234 and 0x5678 as little-endian pairs,
            // and then the L bit block as the word 0x8002.
            Assert.Equal(new byte[] { 0x34, 0x12, 0x78, 0x56, 0x02, 0x80 }, reply.Item2.DataBlocks);
        }

        [Fact]
        public void UnknownCommand_GetsAnErrorReplyNamingIt()
        {
            Start(eProtocolType.Mitsubishi_3E);

            // 0x0619 is a command the simulator does not handle, sent with no data.
            var reply = Request(0x0619, 0, new byte[0]);

            Assert.NotEqual(0, reply.Item2.CompleteCode);
            // The error info repeats the rejected command and the module I/O number from the
            // request header.
            Assert.Equal(0x0619, reply.Item2.ErrorInfo.Command);
            Assert.Equal(0x03FF, reply.Item2.ErrorInfo.DestModuleIONo);
        }

        [Fact]
        public void FourEFrame_ReplyEchoesTheSerialNumber()
        {
            Start(eProtocolType.Mitsubishi_4E);
            var write = Block("R", 5, 1);
            write.WordDataList = new ushort[] { 77 };

            // A 4E reply returns the serial number the request carried, here 0x0102.
            Assert.Equal(0x0102, Request(0x1401, 0, write.Compose(), 0x0102).Item1.SerialNo);
            var read = Request(0x0401, 0, Block("R", 5, 1).Compose(), 0x0A0B);

            // 0xD4 is the sub-header expected on a 4E reply, in place of 3E's 0xD0.
            Assert.Equal(0xD4, read.Item1.SubHeader);
            Assert.Equal(0x0A0B, read.Item1.SerialNo);
            Assert.Equal(new byte[] { 77, 0 }, read.Item2.DataBlocks);
        }

        [Fact]
        public void Stop_ClosesThePort()
        {
            Start(eProtocolType.Mitsubishi_3E);

            // Dispose calls Stop again afterwards, so this test also relies on a second Stop call
            // not throwing.
            simulator.Stop();

            // A refused connection to the port that has been closed raises SocketException.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
        }
    }
}
