/*
 * Runs one write-then-read round trip against a local Melsec simulator. It takes a port and word
 * values from the command line, starts the simulator on that port in 3E frame mode, and connects
 * an AdvClient that uses the 3E/4E binary header and reply parsers. Each reply raised by
 * DataReceived is queued. Request sends one frame and then dequeues one reply, so only one request
 * may be outstanding at a time. The finally block closes the client and stops the simulator on
 * every exit path, including a TimeoutException that escapes Main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calmefen.Common.Communication;
using Calmefen.Common.Communication.PLC;

namespace PlcSimulatorExample
{
    /// <summary>
    /// Starts the PLC simulator, writes the given words to D100 onward with a batch write and reads
    /// them back with a batch read, over a 3E binary connection on 127.0.0.1.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            int port;
            ushort value;
            // The out variable is only a scratch target: every argument after the port must parse
            // as a ushort. For example, "5000 1 70000" prints the usage text because 70000 is
            // above 65535.
            if (args.Length < 2 || !int.TryParse(args[0], out port) || args.Skip(1).Any(a => !ushort.TryParse(a, out value)))
            {
                Console.WriteLine("Usage: PlcSimulatorExample PORT VALUE... (each VALUE a number from 0 to 65535)");
                return 1;
            }
            // ushort.Parse cannot throw here, because every value was already checked above.
            var values = args.Skip(1).Select(ushort.Parse).ToList();

            var simulator = new MelsecSimulator { FrameType = eProtocolType.Mitsubishi_3E, PortNoList = new List<int> { port } };
            simulator.Start();

            // Shared between the client's event handler and Main, so every access locks on the
            // queue itself.
            var replies = new Queue<MelsecReplyBody>();
            var client = new AdvClient
            {
                HeaderLength = 9,
                HeaderParser = new Melsec_3E4E_Binary_HeaderParser(),
                BodyParser = new Melsec_3E4E_Binary_ReplyBodyParser()
            };
            client.DataReceived += (header, body) => { lock (replies) replies.Enqueue((MelsecReplyBody)body); };
            client.Open("127.0.0.1", port);
            try
            {
                // WaitFor polls for about 10 seconds before giving up on the connection.
                if (!WaitFor(() => client.IsConnected))
                {
                    Console.WriteLine("Could not connect to the simulator on port " + port);
                    return 1;
                }

                var block = new MelsecDeviceDataBlock
                {
                    DeviceCode = MelsecDeviceDataBlock.GetDeviceCode("D"),
                    DeviceType = eDeviceType.Word,
                    UnitType = eUnitType.Word,
                    Address = 100,
                    Points = (ushort)values.Count,
                    WordDataList = values
                };
                // The complete code is only printed, not checked; an error reply carries a nonzero
                // code.
                Console.WriteLine("Wrote D100..: " + string.Join(" ", values) + " (complete code " + Request(client, replies, 0x1401, block.Compose()).CompleteCode + ")");

                // The read reuses the same device, address and point count, and dropping the word
                // list keeps the written values out of the read request.
                block.WordDataList = null;
                var reply = Request(client, replies, 0x0401, block.Compose());
                var read = new List<ushort>();
                // The loop reads each little-endian byte pair as one word, and `i + 1 < Length`
                // drops an odd trailing byte. For example, {0x34, 0x12, 0xCD, 0xAB} reads as
                // 0x1234 and 0xABCD on a little-endian host.
                for (int i = 0; i + 1 < reply.DataBlocks.Length; i += 2)
                {
                    read.Add(BitConverter.ToUInt16(reply.DataBlocks, i));
                }
                Console.WriteLine("Read  D100..: " + string.Join(" ", read));
                return 0;
            }
            finally
            {
                client.Close();
                simulator.Stop();
            }
        }

        /// <summary>
        /// Builds the body first so that the header's DataLength can be set to its size. It then
        /// sends header plus body, waits for any queued reply and returns it. Replies are not
        /// matched to commands, so an unrelated or late reply would be taken as this command's
        /// answer.
        /// </summary>
        static MelsecReplyBody Request(AdvClient client, Queue<MelsecReplyBody> replies, ushort command, byte[] dataBlocks)
        {
            var body = new Melsec_3E4E_Binary_RequestBodyParser().Compose(
                new MelsecRequestBody { CpuMonitoringTimer = 16, Command = command, SubCommand = 0, DataBlocks = dataBlocks });
            var header = new Melsec_3E4E_Binary_HeaderParser().Compose(new MelsecHeader
            {
                FrameType = eProtocolType.Mitsubishi_3E, PCNo = 0xFF, DestModuleIONo = 0x03FF, DataLength = (ushort)body.Length
            });
            client.SendData(header.Concat(body).ToArray());
            if (!WaitFor(() => { lock (replies) return replies.Count > 0; }))
            {
                throw new TimeoutException("No reply to command 0x" + command.ToString("X4"));
            }
            lock (replies) return replies.Dequeue();
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Up to 500 polls 20 ms apart, about 10 seconds, and the final call re-checks the
            // condition after the last sleep.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
            return condition();
        }
    }
}
