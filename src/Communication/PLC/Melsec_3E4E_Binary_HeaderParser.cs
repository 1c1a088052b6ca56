/*
 * Reads and writes the fixed headers of Melsec binary frames, choosing the 3E or 4E layout by
 * length: 9 bytes for 3E, 13 for 4E. Parse fills a MelsecHeader and returns its DataLength, which
 * AdvServer uses as the number of body bytes to read next. Compose writes a header back with a
 * request or reply sub-header. Multi-byte fields go through BitConverter, so they follow the
 * host's byte order, low byte first on little-endian machines.
 */
using System;
using System.Text;

namespace Calmefen.Common.Communication.PLC
{
    public class Melsec_3E4E_Binary_HeaderParser : IMessageParser
    {
        /// <summary>
        /// Returns 0 with null headerData when the message is shorter than 9 bytes or its
        /// sub-header does not fit the frame; any length other than 9 or 13 also leaves headerData
        /// null.
        /// </summary>
        public int Parse(byte[] message, out object headerData)
        {
            if (message.Length < 9)
            {
                headerData = null;
                return 0;
            }

            var header = new MelsecHeader();
            headerData = header;

            // For a 3E request starting 0x50 0x00, this reads 0x0050 on a little-endian host.
            header.SubHeader = BitConverter.ToUInt16(message, 0);
            if (message.Length == 9)
            {
                header.FrameType = eProtocolType.Mitsubishi_3E;
                // 0x50 and 0xD0 are the request and reply sub-headers that Compose writes for 3E.
                if (header.SubHeader != 0x50 && header.SubHeader != 0xD0)
                {
                    headerData = null;
                    return 0;
                }
                header.NetworkNo = message[2];
                header.PCNo = message[3];
                header.DestModuleIONo = BitConverter.ToUInt16(message, 4);
                header.DestModuleStationNo = message[6];
                // E.g. bytes 0x0C 0x00 at offsets 7–8 give DataLength 12, so 12 body bytes follow.
                header.DataLength = BitConverter.ToUInt16(message, 7);
            }
            else if (message.Length == 13)
            {
                header.FrameType = eProtocolType.Mitsubishi_4E;
                if (header.SubHeader != 0x54 && header.SubHeader != 0xD4)
                {
                    headerData = null;
                    return 0;
                }
                // Bytes 2–3 hold the serial number; bytes 4–5 are not used.
                header.SerialNo = BitConverter.ToUInt16(message, 2);
                header.NetworkNo = message[6];
                header.PCNo = message[7];
                header.DestModuleIONo = BitConverter.ToUInt16(message, 8);
                header.DestModuleStationNo = message[10];
                header.DataLength = BitConverter.ToUInt16(message, 11);
            }
            else
            {
                headerData = null;
            }
            return header.DataLength;
        }

        /// <summary>
        /// Returns null for a FrameType other than 3E or 4E; isReply only changes the sub-header
        /// byte.
        /// </summary>
        public byte[] Compose(MelsecHeader header, bool isReply = false)
        {
            byte[] buffer = null;
            if (header.FrameType == eProtocolType.Mitsubishi_3E)
            {
                buffer = new byte[9];
                if (isReply)
                    buffer[0] = 0xD0;
                else
                    buffer[0] = 0x50;
                buffer[1] = 0x00;
                buffer[2] = header.NetworkNo;
                buffer[3] = header.PCNo;
                var t = BitConverter.GetBytes(header.DestModuleIONo);
                buffer[4] = t[0];
                buffer[5] = t[1];
                buffer[6] = header.DestModuleStationNo;
                var l = BitConverter.GetBytes(header.DataLength);
                buffer[7] = l[0];
                buffer[8] = l[1];
            }
            else if (header.FrameType == eProtocolType.Mitsubishi_4E)
            {
                buffer = new byte[13];
                if (isReply)
                    buffer[0] = 0xD4;
                else
                    buffer[0] = 0x54;
                buffer[1] = 0x00;

                var s = BitConverter.GetBytes(header.SerialNo);
                buffer[2] = s[0];
                buffer[3] = s[1];

                // Bytes 4–5 stay zero from the array allocation.
                buffer[6] = header.NetworkNo;
                buffer[7] = header.PCNo;
                var t = BitConverter.GetBytes(header.DestModuleIONo);
                buffer[8] = t[0];
                buffer[9] = t[1];
                buffer[10] = header.DestModuleStationNo;
                var l = BitConverter.GetBytes(header.DataLength);
                buffer[11] = l[0];
                buffer[12] = l[1];
            }
            return buffer;
        }

    }
}
