/*
 * Pins down the byte layout of Melsec 3E/4E binary frames: headers, request and reply bodies,
 * device data blocks, multi-block messages, and MelsecWordData's conversions. Multi-byte fields
 * are little-endian throughout. A Parse that succeeds returns a length: DataLength for a header,
 * the data byte count for a body, and the bytes consumed for a device block. A rejected message
 * returns 0 and sets the parsed object to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calmefen.Common.Communication.PLC;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class MelsecFrameTests
    {
        readonly Melsec_3E4E_Binary_HeaderParser headerParser = new Melsec_3E4E_Binary_HeaderParser();

        /// <summary>
        /// SerialNo only reaches the bytes in 4E frames.
        /// </summary>
        static MelsecHeader Header(eProtocolType frame) => new MelsecHeader
        {
            FrameType = frame, SerialNo = 0x1234, NetworkNo = 1, PCNo = 0xFF,
            DestModuleIONo = 0x03FF, DestModuleStationNo = 2, DataLength = 12
        };

        [Fact]
        public void HeaderParser_Composes3EAndParsesItBack()
        {
            var request = headerParser.Compose(Header(eProtocolType.Mitsubishi_3E));
            // The 3E layout is subheader 50 00, network 1, PC FF, I/O number 0x03FF as FF 03,
            // station 2, and DataLength 12 as 0C 00, with no serial number.
            Assert.Equal(new byte[] { 0x50, 0, 1, 0xFF, 0xFF, 0x03, 2, 12, 0 }, request);

            // Parse returns the header's DataLength field.
            Assert.Equal(12, headerParser.Parse(request, out object parsed));
            var header = (MelsecHeader)parsed;
            Assert.Equal(eProtocolType.Mitsubishi_3E, header.FrameType);
            Assert.Equal(0x50, header.SubHeader);
            Assert.Equal(new object[] { (byte)1, (byte)0xFF, (ushort)0x03FF, (byte)2 },
                new object[] { header.NetworkNo, header.PCNo, header.DestModuleIONo, header.DestModuleStationNo });

            // Passing true composes a reply header, whose subheader becomes 0xD0.
            var reply = headerParser.Compose(Header(eProtocolType.Mitsubishi_3E), true);
            Assert.Equal(12, headerParser.Parse(reply, out parsed));
            Assert.Equal(0xD0, ((MelsecHeader)parsed).SubHeader);
        }

        [Fact]
        public void HeaderParser_Keeps4ESerialNumber()
        {
            var request = headerParser.Compose(Header(eProtocolType.Mitsubishi_4E));
            // The 4E layout is subheader 54 00, serial 0x1234 as 34 12, two zero bytes, then the
            // same fields as 3E, for 13 bytes in all.
            Assert.Equal(new byte[] { 0x54, 0, 0x34, 0x12, 0, 0, 1, 0xFF, 0xFF, 0x03, 2, 12, 0 }, request);

            Assert.Equal(12, headerParser.Parse(request, out object parsed));
            var header = (MelsecHeader)parsed;
            Assert.Equal(eProtocolType.Mitsubishi_4E, header.FrameType);
            Assert.Equal(0x1234, header.SerialNo);
            Assert.Equal(0x03FF, header.DestModuleIONo);

            Assert.Equal(12, headerParser.Parse(headerParser.Compose(header, true), out parsed));
            // The reply subheader becomes 0xD4 and the serial number is carried through.
            Assert.Equal(0xD4, ((MelsecHeader)parsed).SubHeader);
            Assert.Equal(0x1234, ((MelsecHeader)parsed).SerialNo);
        }

        [Fact]
        public void HeaderParser_RejectsWrongSubHeaderAndShortMessage()
        {
            var fourE = headerParser.Compose(Header(eProtocolType.Mitsubishi_4E));
            var threeE = headerParser.Compose(Header(eProtocolType.Mitsubishi_3E));
            var threeEWithFourESub = (byte[])threeE.Clone();
            threeEWithFourESub[0] = 0x54;
            var fourEWithThreeESub = (byte[])fourE.Clone();
            fourEWithThreeESub[0] = 0x50;

            // A subheader byte that does not fit the frame, or a 3E header one byte short of its
            // 9, is rejected.
            foreach (var message in new[] { threeEWithFourESub, fourEWithThreeESub, threeE.Take(8).ToArray() })
            {
                Assert.Equal(0, headerParser.Parse(message, out object parsed));
                Assert.Null(parsed);
            }
        }

        [Fact]
        public void RequestBodyParser_RoundTrips()
        {
            var parser = new Melsec_3E4E_Binary_RequestBodyParser();
            var message = parser.Compose(new MelsecRequestBody { CpuMonitoringTimer = 16, Command = 0x0401, SubCommand = 1, DataBlocks = new byte[] { 7, 8, 9 } });

            // The body is timer 16 as 10 00, command 0x0401 as 01 04, subcommand 1 as 01 00, then
            // the data; Parse returns the data length, 3.
            Assert.Equal(new byte[] { 16, 0, 1, 4, 1, 0, 7, 8, 9 }, message);
            Assert.Equal(3, parser.Parse(message, out object parsed));
            var body = (MelsecRequestBody)parsed;
            Assert.Equal(new object[] { (ushort)16, (ushort)0x0401, (ushort)1 }, new object[] { body.CpuMonitoringTimer, body.Command, body.SubCommand });
            Assert.Equal(new byte[] { 7, 8, 9 }, body.DataBlocks);
            // Five bytes are shorter than the six-byte fixed part of a body.
            Assert.Equal(0, parser.Parse(new byte[5], out parsed));
            Assert.Null(parsed);
        }

        [Fact]
        public void ReplyBodyParser_RoundTripsDataAndErrorInformation()
        {
            var parser = new Melsec_3E4E_Binary_ReplyBodyParser();

            // A normal reply has complete code 0 and no error information, and Parse returns its 2
            // data bytes.
            Assert.Equal(2, parser.Parse(parser.Compose(new MelsecReplyBody { DataBlocks = new byte[] { 5, 6 } }), out object parsed));
            Assert.Equal(0, ((MelsecReplyBody)parsed).CompleteCode);
            Assert.Equal(new byte[] { 5, 6 }, ((MelsecReplyBody)parsed).DataBlocks);
            Assert.Null(((MelsecReplyBody)parsed).ErrorInfo);

            var error = parser.Compose(new MelsecReplyBody
            {
                CompleteCode = 0xC059,
                ErrorInfo = new MelsecErrorInformation { NetworkNo = 1, PCNo = 0xFF, DestModuleIONo = 0x03FF, DestModuleStationNo = 0, Command = 0x0619, SubCommand = 2 }
            });
            // An error reply is 11 bytes: a 2-byte complete code and 9 bytes of error information
            // (network 1, PC 1, I/O number 2, station 1, command 2, subcommand 2).
            Assert.Equal(11, error.Length);
            // An error reply carries no data, so Parse returns 0 while still setting the parsed
            // body.
            Assert.Equal(0, parser.Parse(error, out parsed));
            var reply = (MelsecReplyBody)parsed;
            Assert.Equal(0xC059, reply.CompleteCode);
            Assert.Null(reply.DataBlocks);
            Assert.Equal(new object[] { (byte)1, (byte)0xFF, (ushort)0x03FF, (ushort)0x0619, (ushort)2 },
                new object[] { reply.ErrorInfo.NetworkNo, reply.ErrorInfo.PCNo, reply.ErrorInfo.DestModuleIONo, reply.ErrorInfo.Command, reply.ErrorInfo.SubCommand });
        }

        [Fact]
        public void DeviceDataBlock_BitUnitsPackTwoPointsAByteHighNibbleFirst()
        {
            // The layout is a 3-byte little-endian address, then a device code byte, then a 2-byte
            // point count (5), then the data.
            var message = new byte[] { 0x10, 0, 0, 0xA0, 5, 0, 0x10, 0x11, 0x00 };
            var block = new MelsecDeviceDataBlock();

            Assert.Equal(9, block.Parse(message, true, 0, eUnitType.Bit));

            Assert.Equal(0x10u, block.Address);
            Assert.Equal(eDeviceType.Bit, block.DeviceType);
            // 0x10 gives true,false; 0x11 gives true,true; the high nibble of 0x00 gives the fifth
            // point, false.
            Assert.Equal(new[] { true, false, true, true, false }, block.BitDataList);
            Assert.Equal(message, block.Compose());
            // Passing true composes only the data part.
            Assert.Equal(new byte[] { 0x10, 0x11, 0x00 }, block.Compose(true));
        }

        [Fact]
        public void DeviceDataBlock_WordUnitsOnABitDeviceHold16PointsAWordLsbFirst()
        {
            // In word units, one point on a bit device is a 16-bit word read least significant bit
            // first. The word 0x8005 sets bits 0, 2 and 15.
            var message = new byte[] { 0, 0, 0, 0xA0, 1, 0, 0x05, 0x80 };
            var block = new MelsecDeviceDataBlock();

            Assert.Equal(8, block.Parse(message, true, 0, eUnitType.Word));

            var expected = new bool[16];
            expected[0] = expected[2] = expected[15] = true;
            Assert.Equal(expected, block.BitDataList);
            Assert.Equal(message, block.Compose());
        }

        [Fact]
        public void DeviceDataBlock_WordDevicesHoldLittleEndianWords()
        {
            // Address bytes 10 27 00 give 10000, device code 0xA8 marks a word device, there are 2
            // points, and the words 0x1234 and 0xABCD follow.
            var message = new byte[] { 0x10, 0x27, 0, 0xA8, 2, 0, 0x34, 0x12, 0xCD, 0xAB };
            var block = new MelsecDeviceDataBlock();

            Assert.Equal(10, block.Parse(message, true, 0, eUnitType.Word));

            Assert.Equal(10000u, block.Address);
            Assert.Equal(new ushort[] { 0x1234, 0xABCD }, block.WordDataList);
            Assert.Equal(message, block.Compose());
            // Bit units are refused on a word device.
            Assert.Throws<Exception>(() => new MelsecDeviceDataBlock().Parse(message, true, 0, eUnitType.Bit));
        }

        [Fact]
        public void DeviceCodesAndTypes_KnownAndUnknown()
        {
            Assert.Equal(0xA8, MelsecDeviceDataBlock.GetDeviceCode("D"));
            Assert.Equal(0xA0, MelsecDeviceDataBlock.GetDeviceCode("B"));
            Assert.Equal(eDeviceType.Word, MelsecDeviceDataBlock.GetDeviceType("ZR"));
            Assert.Equal(eDeviceType.Bit, MelsecDeviceDataBlock.GetDeviceType("SB"));
            Assert.Throws<Exception>(() => MelsecDeviceDataBlock.GetDeviceCode("X"));
            Assert.Throws<Exception>(() => MelsecDeviceDataBlock.GetDeviceType("X"));
            // A block whose device code byte is not accepted throws while parsing.
            Assert.Throws<Exception>(() => new MelsecDeviceDataBlock().Parse(new byte[] { 0, 0, 0, 0x9C, 1, 0 }));
        }

        [Fact]
        public void MultiDeviceDataBlock_ParsesAndComposesWordThenBitBlocks()
        {
            // The first two bytes are the word-block and bit-block counts, followed by the word
            // blocks and then the bit blocks. Here the bit block is in word units, so its one
            // point takes two bytes, and 0x0001 sets its first bit.
            var message = new byte[]
            {
                1, 1,
                0, 0, 0, 0xA8, 2, 0, 1, 0, 2, 0,
                0x20, 0, 0, 0xA0, 1, 0, 0x01, 0x00,
            };
            var blocks = new MelsecMultiDeviceDataBlock();

            blocks.Parse(message, true);

            Assert.Equal(new ushort[] { 1, 2 }, blocks.WordDeviceList.Single().WordDataList);
            Assert.Equal(0x20u, blocks.BitDeviceList.Single().Address);
            Assert.True(blocks.BitDeviceList.Single().BitDataList[0]);
            Assert.Equal(message, blocks.Compose());
            // Passing true joins only the data of each block, word blocks first.
            Assert.Equal(new byte[] { 1, 0, 2, 0, 0x01, 0x00 }, blocks.Compose(true));
        }
    }

    public class MelsecWordDataTests
    {
        /// <summary>
        /// Builds a new instance from a copy of the words alone, with the default byte order, so
        /// decoding is checked separately from encoding.
        /// </summary>
        static MelsecWordData Reread(MelsecWordData data) => new MelsecWordData { WordDataList = new List<ushort>(data.WordDataList) };

        [Fact]
        public void StringData_PadsToPointsInBothByteOrders()
        {
            var data = new MelsecWordData { Points = 3, StringData = "ABC" };
            // By default the first character goes in the low byte: "AB" is 0x4241. The string is
            // padded with spaces (0x20) out to Points words, so reading it back gives "ABC   ".
            Assert.Equal(new ushort[] { 0x4241, 0x2043, 0x2020 }, data.WordDataList);
            Assert.Equal("ABC   ", Reread(data).StringData);

            var reversed = new MelsecWordData { Points = 2, IsReverseAsciiByteOrder = true, StringData = "ABCD" };
            Assert.Equal(new ushort[] { 0x4142, 0x4344 }, reversed.WordDataList);
            Assert.Equal("ABCD", new MelsecWordData { IsReverseAsciiByteOrder = true, WordDataList = reversed.WordDataList.ToList() }.StringData);
            // Reading reversed-order words with the default order swaps each character pair.
            Assert.Equal("BADC", Reread(reversed).StringData);
        }

        [Fact]
        public void IntegerForms_RoundTripThroughWords()
        {
            var int32 = new MelsecWordData { Points = 2, IntegerData = -123456 };
            Assert.Equal(-123456, Reread(int32).IntegerData);

            var uint32 = new MelsecWordData { Points = 2, UIntegerData = 0xFFFFFFF0 };
            // A 32-bit value is stored low word first.
            Assert.Equal(new ushort[] { 0xFFF0, 0xFFFF }, uint32.WordDataList);
            Assert.Equal(0xFFFFFFF0, Reread(uint32).UIntegerData);

            var int16 = new MelsecWordData { Points = 1, IntegerData16 = -2 };
            Assert.Equal(new ushort[] { 0xFFFE }, int16.WordDataList);
            Assert.Equal(-2, Reread(int16).IntegerData16);
            // The same 0xFFFE word reads as -2 signed and as 65534 unsigned.
            Assert.Equal(65534, Reread(int16).UIntegerData16);
        }

        [Fact]
        public void FloatAndDouble_RoundTripThroughWords()
        {
            // A float spans 2 words and a double spans 4, matching their Points.
            var single = new MelsecWordData { Points = 2, FloatData = 3.25f };
            Assert.Equal(3.25f, Reread(single).FloatData);

            var dbl = new MelsecWordData { Points = 4, DoubleData = -1234.5678 };
            Assert.Equal(-1234.5678, Reread(dbl).DoubleData);

            // Fewer words than the type needs read as zero.
            Assert.Equal(0.0, new MelsecWordData { WordDataList = new ushort[] { 1, 2 } }.DoubleData);
        }
    }
}
