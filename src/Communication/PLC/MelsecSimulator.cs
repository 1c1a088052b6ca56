/*
 * Simulates a Melsec PLC by opening one AdvServer per entry in PortNoList and answering each
 * request from in-memory device tables. Requests are decoded by the 3E/4E binary parsers and
 * arrive in _Server_DataReceived, which picks GetDevice or SetDevice by command code. The reply
 * bytes are built by MakeReadReply, MakeWriteReply or MakeErrorReply, each of which ends in
 * MakeReplyMessage. The bit and word tables are keyed by device code and then address and are
 * shared by every port, so a value written through one port is read back through any other.
 * PortNoList, MaxClient and FrameType are read only when Start creates the servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calmefen.Common.Communication.PLC
{
    public class MelsecSimulator
    {
        public int Timeout { get; set; }
        /// <summary>
        /// Copied into each server by InitServer during Start; changing it later does not affect
        /// servers already open.
        /// </summary>
        public int MaxClient { get; set; }
        /// <summary>
        /// Chooses the header length InitServer gives each server; the constructor sets it to 3E.
        /// </summary>
        public eProtocolType FrameType { get; set; }

        /// <summary>
        /// Must be assigned before Start, which iterates it with ForEach; one server is created and
        /// opened per entry.
        /// </summary>
        public List<int> PortNoList { get; set; }
        /// <summary>
        /// Bit values keyed first by device code (a byte widened to int) and then by address;
        /// entries appear on first write and survive Stop.
        /// </summary>
        private IDictionary<int, IDictionary<uint, bool>> _BitDeviceList = new Dictionary<int, IDictionary<uint, bool>>();
        /// <summary>
        /// Word values with the same two-level keying as the bit table; also created on first write
        /// and kept across Stop.
        /// </summary>
        private IDictionary<int, IDictionary<uint, ushort>> _WordDeviceList = new Dictionary<int, IDictionary<uint, ushort>>();

        /// <summary>
        /// Filled by Start, and closed and emptied by Stop.
        /// </summary>
        private List<AdvServer> _ServerList = new List<AdvServer>();

        public MelsecSimulator()
        {
            FrameType = eProtocolType.Mitsubishi_3E;
        }

        public event LogEventHandler LogEvent;
        public event ConnectionChangedEventHandler Connected;
        public event ConnectionChangedEventHandler Disconnected;

        public delegate void BitDataChangedEventHandler(string device, int address, bool[] dataList);
        public delegate void WordDataChangedEventHandler(string device, int address, ushort[] dataList);
        public delegate void ConnectionChangedEventHandler(string source);
        public delegate void LogEventHandler(string log);

        /// <summary>
        /// Installs the binary header and body parsers whose output _Server_DataReceived casts to
        /// MelsecHeader and MelsecRequestBody, and routes the server's events into this class.
        /// </summary>
        private void AttachEvent(AdvServer server)
        {
            server.HeaderParser = new Melsec_3E4E_Binary_HeaderParser();
            server.BodyParser = new Melsec_3E4E_Binary_RequestBodyParser();
            server.Connected += new AdvServer.ConnectionChangedHandler(_Server_Connected);
            server.Disconnected += new AdvServer.ConnectionChangedHandler(_Server_Disconnected);
            server.DataReceived += new AdvServer.DataReceivedHandler(_Server_DataReceived);
            server.LogEvent += new AdvServer.LogEventHandler(_Server_LogEvent);
        }

        /// <summary>
        /// Removing with new delegate instances works because delegate equality compares target and
        /// method, so this undoes exactly the subscriptions made by AttachEvent.
        /// </summary>
        private void DetachEvent(AdvServer server)
        {
            server.Connected -= new AdvServer.ConnectionChangedHandler(_Server_Connected);
            server.Disconnected -= new AdvServer.ConnectionChangedHandler(_Server_Disconnected);
            server.DataReceived -= new AdvServer.DataReceivedHandler(_Server_DataReceived);
            server.LogEvent -= new AdvServer.LogEventHandler(_Server_LogEvent);
        }

        /// <summary>
        /// The 4E header is 13 bytes, four more than the 9 of 3E; any other FrameType falls back to
        /// the 3E length.
        /// </summary>
        private void InitServer(AdvServer server, int portNo)
        {
            if (this.FrameType == eProtocolType.Mitsubishi_3E)
            {
                server.HeaderLength = 9;
            }
            else if (this.FrameType == eProtocolType.Mitsubishi_4E)
            {
                server.HeaderLength = 13;
            }
            else
            {
                server.HeaderLength = 9;
            }

            server.MaxClient = this.MaxClient;
            server.PortNo = portNo;
        }

        private bool _initialized = false;

        /// <summary>
        /// Runs once until Stop resets _initialized, so a repeated Start opens no extra servers.
        /// </summary>
        public void Start()
        {
            if (_initialized == false)
            {
                _initialized = true;
                this.PortNoList.ForEach((p) =>
                {
                    var server = new AdvServer();

                    // The server already has its parsers, handlers, header length and port when
                    // Open is called.
                    AttachEvent(server);
                    InitServer(server, p);

                    // Added before Open, so a server whose Open throws is still in the list for
                    // Stop to close.
                    _ServerList.Add(server);

                    server.Open();

                });
            }
        }

        /// <summary>
        /// The device tables are not cleared, so values written before Stop are still returned
        /// after a later Start.
        /// </summary>
        public void Stop()
        {
            _ServerList.ForEach((s) =>
            {
                s.Close();
                DetachEvent(s);
            });
            _ServerList.Clear();

            _initialized = false;

        }

        /// <summary>
        /// Only the text is forwarded; which server produced it is dropped.
        /// </summary>
        void _Server_LogEvent(AdvServer server, string log)
        {
            if (LogEvent != null)
            {
                LogEvent(log);
            }
        }



        private void _Server_DataReceived(AdvServer server, object client, string source, object _header, object _body)
        {
            try
            {
                var header = _header as MelsecHeader;
                var body = _body as MelsecRequestBody;


                // A header that did not parse to MelsecHeader is dropped with no reply. The body
                // is not checked, so a null body throws at the Command access, and the catch below
                // logs it and sends nothing.
                if (header == null) return;

                // Reads a single device block.
                if (body.Command == 0x0401)
                {

                    // The masked sub-command picks the unit: 0x0001 means bit units and 0x0000
                    // word units. For example 0x0003 masks to 0x0001 and is read bit by bit, while
                    // 0x0080 masks to 0x0000 and is read as words.
                    if ((body.SubCommand & 0x1101) == 0x0001)
                    {
                        var dataBlock = new MelsecDeviceDataBlock();
                        // GetDevice fills the block's data list in place, and Compose(true) turns
                        // the filled block into the data bytes of the reply.
                        dataBlock.Parse(body.DataBlocks, false, 0, eUnitType.Bit);

                        this.GetDevice(dataBlock);

                        var replyBuffer = this.MakeReadReply(header, dataBlock.Compose(true));

                        server.SendData(client, replyBuffer);
                    }
                    else if ((body.SubCommand & 0x1101) == 0x0000)
                    {
                        var dataBlock = new MelsecDeviceDataBlock();
                        dataBlock.Parse(body.DataBlocks, false, 0, eUnitType.Word);

                        this.GetDevice(dataBlock);

                        var replyBuffer = this.MakeReadReply(header, dataBlock.Compose(true));

                        server.SendData(client, replyBuffer);
                    }
                }
                else if (body.Command == 0x1401)
                {

                    // Uses the same unit selection as the read path; both write branches then fall
                    // through to the shared success reply below.
                    if ((body.SubCommand & 0x1101) == 0x0001)
                    {
                        var dataBlock = new MelsecDeviceDataBlock();
                        dataBlock.Parse(body.DataBlocks, true, 0, eUnitType.Bit);

                        this.SetDevice(dataBlock);
                    }
                    else if ((body.SubCommand & 0x1101) == 0x0000)
                    {
                        var dataBlock = new MelsecDeviceDataBlock();
                        dataBlock.Parse(body.DataBlocks, true, 0, eUnitType.Word);

                        this.SetDevice(dataBlock);
                    }
                    else
                    {
                        // Nothing was written, so an error reply goes back instead of success.
                        server.SendData(client, this.MakeErrorReply(header, body, 0x0001));
                        return;
                    }

                    // Reached only by the two write branches; the reply carries complete code 0
                    // and no data.
                    var replyBuffer = this.MakeWriteReply(header);

                    server.SendData(client, replyBuffer);
                }
                else if (body.Command == 0x0406)
                {
                    // Reads several word and bit blocks in one request. Each parsed sub-block is
                    // filled in place, so the parent's Compose(true) encodes all of them; word
                    // blocks are filled before bit blocks.
                    var dataBlock = new MelsecMultiDeviceDataBlock();
                    dataBlock.Parse(body.DataBlocks, false, 0);

                    foreach (var db in dataBlock.WordDeviceList)
                    {
                        this.GetDevice(db);
                    }
                    foreach (var db in dataBlock.BitDeviceList)
                    {
                        this.GetDevice(db);
                    }
                    var replyBuffer = this.MakeReadReply(header, dataBlock.Compose(true));

                    server.SendData(client, replyBuffer);
                }
                else if (body.Command == 0x1406)
                {
                    var dataBlock = new MelsecMultiDeviceDataBlock();
                    // Every word block is stored before any bit block. If an exception occurs
                    // partway, the earlier blocks stay written and no reply is sent, because the
                    // exception goes to the catch.
                    dataBlock.Parse(body.DataBlocks, true, 0);

                    foreach (var db in dataBlock.WordDeviceList)
                    {
                        this.SetDevice(db);
                    }
                    foreach (var db in dataBlock.BitDeviceList)
                    {
                        this.SetDevice(db);
                    }

                    var replyBuffer = this.MakeWriteReply(header);

                    server.SendData(client, replyBuffer);
                }
                else
                {
                    // Any other command gets complete code 0x0001, with the request's routing and
                    // command echoed in the error information.
                    var reply = this.MakeErrorReply(header, body, 0x0001);
                    server.SendData(client, reply);
                }

            }
            catch (Exception ex)
            {
                // Exceptions from parsing, device access or sending are only logged; the client
                // gets no reply for that request.
                if (LogEvent != null)
                {
                    LogEvent("Exception: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Creates the per-device-code table on the first write to that code; after that, an
        /// address is overwritten if present and added otherwise.
        /// </summary>
        private void _setBitDevice(byte deviceCode, uint address, bool isOn)
        {
            if (_BitDeviceList.ContainsKey(deviceCode))
            {
                if (_BitDeviceList[deviceCode].ContainsKey(address))
                {
                    _BitDeviceList[deviceCode][address] = isOn;
                }
                else
                {
                    _BitDeviceList[deviceCode].Add(address, isOn);
                }
            }
            else
            {
                var deviceList = new Dictionary<uint, bool>();
                _BitDeviceList.Add(deviceCode, deviceList);

                deviceList.Add(address, isOn);
            }
        }

        /// <summary>
        /// Devices and addresses never written read as false, so a fresh simulator reports every
        /// bit off.
        /// </summary>
        private bool _getBitDevice(byte deviceCode, uint address)
        {
            if (_BitDeviceList.ContainsKey(deviceCode))
            {
                return _BitDeviceList[deviceCode].ContainsKey(address) && _BitDeviceList[deviceCode][address];
            }
            else
            {
                return false;
            }
        }


        private void _setWordDevice(byte deviceCode, uint address, ushort word)
        {
            if (_WordDeviceList.ContainsKey(deviceCode))
            {
                if (_WordDeviceList[deviceCode].ContainsKey(address))
                {
                    _WordDeviceList[deviceCode][address] = word;
                }
                else
                {
                    _WordDeviceList[deviceCode].Add(address, word);
                }
            }
            else
            {
                var deviceList = new Dictionary<uint, ushort>();
                _WordDeviceList.Add(deviceCode, deviceList);

                deviceList.Add(address, word);
            }
        }
        /// <summary>
        /// Words never written read as 0.
        /// </summary>
        private ushort _getWordDevice(byte deviceCode, uint address)
        {
            if (_WordDeviceList.ContainsKey(deviceCode))
            {
                if (_WordDeviceList[deviceCode].ContainsKey(address))
                {
                    return _WordDeviceList[deviceCode][address];
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Addresses keep their full 3-byte range, so address 65534 with 3 points writes 65534,
        /// 65535 and 65536.
        /// </summary>
        public void SetDevice(MelsecDeviceDataBlock dataBlock)
        {
            // The number of values stored follows the length of the data list, not Points, and
            // value i goes to Address + i.
            if (dataBlock.DeviceType == eDeviceType.Bit)
            {
                for (int i = 0; i < dataBlock.BitDataList.Count; i++)
                {
                    _setBitDevice(dataBlock.DeviceCode, (uint)(dataBlock.Address + i), dataBlock.BitDataList[i]);
                }
            }
            else
            {
                for (int i = 0; i < dataBlock.WordDataList.Count; i++)
                {
                    _setWordDevice(dataBlock.DeviceCode, (uint)(dataBlock.Address + i), dataBlock.WordDataList[i]);
                }
            }
        }
        /// <summary>
        /// Replaces the block's data list with stored values and returns the same instance that was
        /// passed in.
        /// </summary>
        public MelsecDeviceDataBlock GetDevice(MelsecDeviceDataBlock dataBlock)
        {
            if (dataBlock.DeviceType == eDeviceType.Bit)
            {
                int points;
                if (dataBlock.UnitType == eUnitType.Bit)
                {
                    points = dataBlock.Points;
                }
                else
                {
                    // A bit device requested in word units returns 16 bits per point: Points 2 at
                    // address 100 reads bits 100 through 131.
                    points = dataBlock.Points * 16;
                }
                dataBlock.BitDataList = new List<bool>();
                for (int i = 0; i < points; i++)
                {
                    dataBlock.BitDataList.Add(_getBitDevice(dataBlock.DeviceCode, (uint)(dataBlock.Address + i)));
                }
            }
            else
            {
                dataBlock.WordDataList = new List<ushort>();
                for (int i = 0; i < dataBlock.Points; i++)
                {
                    dataBlock.WordDataList.Add(_getWordDevice(dataBlock.DeviceCode, (uint)(dataBlock.Address + i)));
                }
            }

            return dataBlock;
        }

        /// <summary>
        /// Copies the routing fields from the request so the reply names the same network, station
        /// and module. DataLength is later set by MakeReplyMessage from the composed body.
        /// </summary>
        private MelsecHeader MakeReplyHeader(MelsecHeader header, ushort dataLength = 0)
        {
            return new MelsecHeader()
            {
                FrameType = header.FrameType,
                SerialNo = header.SerialNo,
                NetworkNo = header.NetworkNo,
                PCNo = header.PCNo,
                DestModuleIONo = header.DestModuleIONo,
                DestModuleStationNo = header.DestModuleStationNo,
                DataLength = dataLength
            };
        }

        /// <summary>
        /// Complete code 0 with no data and no error information.
        /// </summary>
        private MelsecReplyBody MakeWriteOkReplyBody()
        {
            return new MelsecReplyBody()
            {
                CompleteCode = 0,
                DataBlocks = null,
                ErrorInfo = null,
            };
        }

        /// <summary>
        /// Puts the given complete code together with the request's routing fields, command and
        /// sub-command into the error information.
        /// </summary>
        private MelsecReplyBody MakeErrorReplyBody(MelsecHeader header, MelsecRequestBody body, ushort completeCode)
        {
            var replyBody = new MelsecReplyBody();
            replyBody.CompleteCode = completeCode;
            replyBody.DataBlocks = null;
            replyBody.ErrorInfo = new MelsecErrorInformation();
            replyBody.ErrorInfo.NetworkNo = header.NetworkNo;
            replyBody.ErrorInfo.PCNo = header.PCNo;
            replyBody.ErrorInfo.DestModuleIONo = header.DestModuleIONo;
            replyBody.ErrorInfo.DestModuleStationNo = header.DestModuleStationNo;
            replyBody.ErrorInfo.Command = body.Command;
            replyBody.ErrorInfo.SubCommand = body.SubCommand;

            return replyBody;
        }

        /// <summary>
        /// The body is composed first because the header's DataLength must equal the body's byte
        /// count. The header is composed next, and the two are concatenated header first.
        /// </summary>
        private byte[] MakeReplyMessage(MelsecHeader header, MelsecReplyBody body)
        {
            var replyBodyParser = new Melsec_3E4E_Binary_ReplyBodyParser();
            var replyBodyMessage = replyBodyParser.Compose(body);

            // Overwrites whatever length MakeReplyHeader set, which is why every caller passes 0.
            header.DataLength = (ushort)replyBodyMessage.Length;

            var replyHeaderParser = new Melsec_3E4E_Binary_HeaderParser();
            var replyHeaderMessage = replyHeaderParser.Compose(header, true);

            List<byte> replyMessage = new List<byte>();
            replyMessage.AddRange(replyHeaderMessage);
            replyMessage.AddRange(replyBodyMessage);

            return replyMessage.ToArray();
        }

        private byte[] MakeErrorReply(MelsecHeader header, MelsecRequestBody body, ushort completeCode)
        {
            var replyHeader = MakeReplyHeader(header, 0);
            var replyBody = MakeErrorReplyBody(header, body, completeCode);

            return MakeReplyMessage(replyHeader, replyBody);
        }
        private byte[] MakeWriteReply(MelsecHeader header)
        {
            var replyHeader = MakeReplyHeader(header, 0);
            var replyBody = MakeWriteOkReplyBody();

            return MakeReplyMessage(replyHeader, replyBody);
        }

        /// <summary>
        /// dataBlock holds device values that are already encoded.
        /// </summary>
        private byte[] MakeReadReply(MelsecHeader header, byte[] dataBlock)
        {
            var replyHeader = MakeReplyHeader(header, 0);
            var replyBody = new MelsecReplyBody();

            replyBody.CompleteCode = 0;
            replyBody.ErrorInfo = null;
            replyBody.DataBlocks = dataBlock;

            return MakeReplyMessage(replyHeader, replyBody);
        }


        /// <summary>
        /// Reports "port, source": on port 5000 the text is "5000, " followed by the source string.
        /// The client object is not passed on.
        /// </summary>
        private void _Server_Disconnected(AdvServer server, object client, string source)
        {
            if (Disconnected != null)
            {
                Disconnected(server.PortNo + ", " + source);
            }
        }

        private void _Server_Connected(AdvServer server, object client, string source)
        {
            if (Connected != null)
            {
                Connected(server.PortNo + ", " + source);
            }
        }
    }
}
