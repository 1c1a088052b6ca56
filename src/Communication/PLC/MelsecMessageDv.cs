/*
 * Converts Melsec device data blocks between bytes and objects. MelsecDeviceDataBlock covers one
 * device range: a 6-byte header of a 3-byte low-byte-first start address, a device code and a
 * 2-byte point count, followed for writes by data whose layout depends on the device type, taken
 * from the device code, and on the unit type. Bit units pack two points per byte as nibbles, word
 * units pack 16 bits per point lowest bit first, and word devices hold 2 bytes per word. Parse
 * returns the index after what it consumed so blocks can be chained, which
 * MelsecMultiDeviceDataBlock does after a word-count and bit-count byte. Compose reverses this and
 * omits headers for replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;

namespace Calmefen.Common.Communication.PLC
{
    public class MelsecDeviceDataBlock
    {
        public byte DeviceCode { get; set; }
        /// <summary>
        /// Only the low 24 bits travel: Parse fills the fourth byte with 0 and Compose drops it, so
        /// 0x012345 is written as 45 23 01.
        /// </summary>
        public UInt32 Address { get; set; }        // 3bytes
        public UInt16 Points { get; set; }         // for bit-unit is "1" step, otherwise it's "16" step.

        public eDeviceType DeviceType { get; set; }
        public eUnitType UnitType { get; set; }
        /// <summary>
        /// Only one of the two lists is used, chosen by DeviceType; Compose emits no data when that
        /// list is null or empty.
        /// </summary>
        public IList<bool> BitDataList { get; set; }
        public IList<UInt16> WordDataList { get; set; }

        /// <summary>
        /// Needs six bytes at index, else indexing throws; an unknown device code throws from
        /// GetDeviceType. Without isWrite it returns index + 6 and leaves the data lists as they
        /// were. Example: 64 00 00 A8 02 00 gives Address 100, a word device and Points 2; with
        /// isWrite, unitType Word and 34 12 78 56 after it, the words are 0x1234 and 0x5678 and
        /// index + 10 is returned. The default Bit unit makes a word device with data throw.
        /// </summary>
        public int Parse(Byte[] message, bool isWrite = false, int index = 0, eUnitType unitType = eUnitType.Bit)
        {
            int currIdx = index;

            var bAddress = new byte[4];
            bAddress[0] = message[currIdx];     // address - L
            bAddress[1] = message[currIdx + 1]; // address - M
            bAddress[2] = message[currIdx + 2]; // address - H
            bAddress[3] = 0x00;

            this.Address = BitConverter.ToUInt32(bAddress, 0);
            this.DeviceCode = message[currIdx + 3];    // device code
            this.Points = BitConverter.ToUInt16(message, currIdx + 4);

            this.UnitType = unitType;
            this.DeviceType = GetDeviceType(this.DeviceCode);
            currIdx += 6;

            if (isWrite)
            {
                if (this.DeviceType == eDeviceType.Bit)
                {
                    currIdx = Parse_BitDevice(message, currIdx);
                }
                else
                {
                    currIdx = Parse_WordDevice(message, currIdx);
                }
            }

            return currIdx;
        }

        /// <summary>
        /// With no bytes after the header the list stays as it was and the index is unchanged. Bit
        /// units advance by the number of bits halved and rounded up, so 3 points take 2 bytes;
        /// word units advance one byte per 8 bits, which the converter keeps at a multiple of 8.
        /// </summary>
        private int Parse_BitDevice( Byte[] message, int index = 0)
        {
            int currIdx = index;

            if (message.Length > currIdx)
            {
                // parse all devices
                if (this.UnitType == eUnitType.Bit)
                {
                    this.BitDataList = this.BitUnit2BitData(message, currIdx);
                    currIdx += (this.BitDataList.Count / 2) + (this.BitDataList.Count % 2);
                }
                else
                {
                    this.BitDataList = this.WordUnit2BitData(message, currIdx);
                    currIdx += this.BitDataList.Count / 8;
                }
            }

            return currIdx;
        }

        /// <summary>
        /// Advances 2 bytes per word read and needs whole words in the message; with no bytes left
        /// the list is set empty rather than left as it was.
        /// </summary>
        private int Parse_WordDevice(Byte[] message, int index = 0)
        {
            int currIdx = index;

            if (message.Length > currIdx)
            {
                if (UnitType == eUnitType.Bit)
                {
                    throw new Exception("Unable parse by bit units at word device");
                }

                this.WordDataList = this.WordUnit2WordData(message, currIdx);
                return currIdx + (this.WordDataList.Count * 2);
            }

            this.WordDataList = new List<ushort>();
            return currIdx;
        }

        /// <summary>
        /// Requests get the 6-byte header before the data, replies only the data. Example: Address
        /// 100, code 0xA8, Points 1 and word 0x1234 compose to 64 00 00 A8 01 00 34 12 on a
        /// little-endian host, or 34 12 as a reply.
        /// </summary>
        public byte[] Compose(bool isReply = false)
        {
            byte[] headers = null;

            if (!isReply)
            {
                headers = new byte[6];
                byte[] bAddress = BitConverter.GetBytes(this.Address);
                // LittleEndian
                headers[0] = bAddress[0];
                headers[1] = bAddress[1];
                headers[2] = bAddress[2];
                headers[3] = this.DeviceCode;

                byte[] bPoints = BitConverter.GetBytes(this.Points);
                headers[4] = bPoints[0];
                headers[5] = bPoints[1];
            }

            byte[] bodies = null;
            if (this.DeviceType == eDeviceType.Bit)
            {
                bodies = Compose_BitDevice();
            }
            else
            {
                bodies = Compose_WordDevice();
            }

            byte[] value = new byte[(headers != null ? headers.Length : 0) + (bodies != null ? bodies.Length : 0)];
            if (headers != null) headers.CopyTo(value, 0);
            if (bodies != null) bodies.CopyTo(value, (headers != null ? headers.Length : 0));

            return value;
        }

        private byte[] Compose_BitDevice()
        {
            if (this.BitDataList != null && this.BitDataList.Count > 0)
            {
                if (this.UnitType == eUnitType.Bit)
                {
                    return BitData2BitUnit(this.BitDataList);

                }
                // Any unit type other than Bit packs eight points per byte.
                return BitData2WordUnit(this.BitDataList);
            }

            return null;
        }
        private byte[] Compose_WordDevice()
        {
            if (this.WordDataList != null && this.WordDataList.Count > 0)
            {
                return WordData2WordUnit(this.WordDataList);
            }

            return null;
        }
        /// <summary>
        /// Matching is exact and case-sensitive; any other name throws.
        /// </summary>
        public static byte GetDeviceCode(string device)
        {
            switch (device.ToString())
            {
                // bit
                case "B":
                    return 0xA0;
                case "L":
                    return 0x92;
                case "SB":
                    return 0xA1;
                // word
                case "W":
                    return 0xB4;
                case "D":
                    return 0xA8;
                case "R":
                    return 0xAF;
                case "ZR":
                    return 0xB0;
                case "SW":
                    return 0xB5;
            }
            throw new Exception("Unknown device [" + device + "]");
        }
        /// <summary>
        /// Must split the same names as GetDeviceCode and the byte overload below, so a name and
        /// its code always give the same type.
        /// </summary>
        public static eDeviceType GetDeviceType(string device)
        {
            switch (device.ToString())
            {
                // bit
                case "B":
                case "L":
                case "SB":
                    return eDeviceType.Bit;
                // word
                case "W":
                case "D":
                case "R":
                case "ZR":
                case "SW":
                    return eDeviceType.Word;
            }
            throw new Exception("Unknown device [" + device + "]");
        }
        private eDeviceType GetDeviceType(byte deviceCode)
        {
            switch (deviceCode)
            {
                // bit
                case 0xA0:
                case 0x92:
                case 0xA1:
                    return eDeviceType.Bit;
                // word
                case 0xA8:
                case 0xAF:
                case 0xB0:
                case 0xB4:
                case 0xB5:
                    return eDeviceType.Word;
            }
            throw new Exception("Unknown device code [0x" + deviceCode.ToString("X") + "]");
        }

        #region Tools

        /// <summary>
        /// Each byte carries two points, the first in the high nibble and the second in the low
        /// nibble; only 00, 01, 10 and 11 are accepted and any other byte throws. Reading stops
        /// once Points bits are collected and an extra bit is trimmed, so Points 3 with 11 10 gives
        /// true, true, true.
        /// </summary>
        protected IList<bool> BitUnit2BitData(Byte[] message, int index = 0)
        {
            List<bool> bits = new List<bool>();

            for (int i = index; i < message.Length; i++)
            {
                switch (message[i])
                {
                    // "00"  // return 2 bits
                    case 0x00:
                        bits.AddRange(new bool[] { false, false });
                        break;
                    // "01"
                    case 0x01:
                        bits.AddRange(new bool[] { false, true });
                        break;
                    // "10"
                    case 0x10:
                        bits.AddRange(new bool[] { true, false });
                        break;
                    // "11"
                    case 0x11:
                        bits.AddRange(new bool[] { true, true });
                        break;

                    default:
                        throw new Exception("Unknown bit data, [0x" + message[i].ToString("X") + "]");
                }

                if (bits.Count >= this.Points) break;
            }

            while (bits.Count > this.Points)
            {
                bits.RemoveAt(bits.Count - 1);
            }

            return bits;
        }

        /// <summary>
        /// Each byte yields eight points, bit 0 first, so 0x05 gives true, false, true and five
        /// false; reading stops at Points × 16 bits.
        /// </summary>
        protected IList<bool> WordUnit2BitData(Byte[] message, int index = 0)
        {
            IList<bool> bits = new List<bool>();

            for (int i = index; i < message.Length; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    bits.Add((message[i] & (0x01 << j)) > 0);
                }

                if (bits.Count >= this.Points * 16) break;
            }

            while (bits.Count > this.Points * 16)
            {
                bits.RemoveAt(bits.Count - 1);
            }

            return bits;
        }

        /// <summary>
        /// Pairs are low byte first, so 34 12 gives 0x1234; reading stops after Points words.
        /// </summary>
        protected IList<UInt16> WordUnit2WordData(Byte[] message, int index = 0)
        {
            IList<UInt16> words = new List<UInt16>();
            for (int i = index; i < message.Length; i += 2)
            {
                words.Add(Convert.ToUInt16(message[i] + (message[i + 1] * 256)));

                if (words.Count >= this.Points) break;
            }

            return words;
        }
        /// <summary>
        /// Inverse of BitUnit2BitData: an odd count leaves the last low nibble 0, so true, false,
        /// true becomes 10 10.
        /// </summary>
        protected Byte[] BitData2BitUnit(IList<bool> bits)
        {
            IList<Byte> datas = new List<Byte>();

            for (int i = 0; i < bits.Count; i += 2)
            {
                byte data = 0x00;
                if (bits[i]) data += 0x10;  // 0001 0000
                if (bits.Count > (i + 1) && bits[i + 1]) data += 0x01; // 0000 0001
                datas.Add(data);
            }

            return datas.ToArray();
        }
        /// <summary>
        /// Reads bits in whole groups of eight, so the count must be a multiple of 8, as Points ×
        /// 16 always is.
        /// </summary>
        protected Byte[] BitData2WordUnit(IList<bool> bits)
        {
            IList<Byte> message = new List<Byte>();
            for (int i = 0; i < bits.Count; i += 8)
            {
                byte bData = 0x00;
                for (int j = 0; j < 8; j++)
                {
                    bData += (byte)(bits[i + j] ? (0x01 << j) : 0);
                }
                message.Add(bData);
            }

            return message.ToArray();

        }
        /// <summary>
        /// Uses BitConverter order, which on a little-endian host is the low-byte-first order
        /// WordUnit2WordData reads.
        /// </summary>
        protected Byte[] WordData2WordUnit(IList<UInt16> words)
        {
            List<Byte> message = new List<Byte>();
            foreach (UInt16 word in words)
            {
                message.AddRange(BitConverter.GetBytes(word));
            }

            return message.ToArray();
        }

        #endregion
    }

    public class MelsecMultiDeviceDataBlock
    {
        public IList<MelsecDeviceDataBlock> WordDeviceList { get; set; }
        public IList<MelsecDeviceDataBlock> BitDeviceList { get; set; }

        /// <summary>
        /// message[index] holds the word-block count and message[index + 1] the bit-block count;
        /// blocks follow back to back, word blocks first, each starting where the previous Parse
        /// returned. Both lists are parsed in word units, so a bit block's data is read as Points ×
        /// 2 bytes.
        /// </summary>
        public void Parse(Byte[] message, bool isWrite = false, int index = 0)
        {
            int wordCount = message[index];
            int bitCount = message[index + 1];

            int currIdx = index + 2;
            this.WordDeviceList = new List<MelsecDeviceDataBlock>();
            for (int i = 0; i < wordCount; i++)
            {
                MelsecDeviceDataBlock devices = new MelsecDeviceDataBlock();
                currIdx = devices.Parse(message, isWrite, currIdx, eUnitType.Word);
                this.WordDeviceList.Add(devices);
            }
            this.BitDeviceList = new List<MelsecDeviceDataBlock>();
            for (int i = 0; i < bitCount; i++)
            {
                MelsecDeviceDataBlock devices = new MelsecDeviceDataBlock();
                currIdx = devices.Parse(message, isWrite, currIdx, eUnitType.Word);
                this.BitDeviceList.Add(devices);
            }
        }

        /// <summary>
        /// Requests start with the two count bytes, where counts above 255 wrap when cast to byte;
        /// replies carry only the concatenated data, word blocks before bit blocks, each composed
        /// in the unit type it holds.
        /// </summary>
        public byte[] Compose(bool isReply = false)
        {
            List<byte> data = new List<byte>();

            // add header
            if (!isReply)
            {
                if (this.WordDeviceList != null)
                {
                    data.Add((byte)this.WordDeviceList.Count);
                }
                else
                {
                    data.Add(0x00);
                }

                if (this.BitDeviceList != null)
                {
                    data.Add((byte)this.BitDeviceList.Count);
                }
                else
                {
                    data.Add(0x00);
                }
            }

            // add data
            if (this.WordDeviceList != null)
            {
                foreach (var device in this.WordDeviceList)
                {
                    byte[] buf = device.Compose(isReply);
                    data.AddRange(buf);
                }
            }
            if (this.BitDeviceList != null)
            {
                foreach (var device in this.BitDeviceList)
                {
                    byte[] buf = device.Compose(isReply);
                    data.AddRange(buf);
                }
            }
            return data.ToArray();
        }
    }
}
