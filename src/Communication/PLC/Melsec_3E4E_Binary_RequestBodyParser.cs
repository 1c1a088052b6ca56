/*
 * Reads and writes the body of a Melsec binary request: a monitoring timer, a command and a
 * sub-command of two bytes each, then the remaining bytes as data blocks.
 */
using System;
using System.Text;

namespace Calmefen.Common.Communication.PLC
{
    public class Melsec_3E4E_Binary_RequestBodyParser : IMessageParser
    {
        /// <summary>
        /// A 10-byte message yields 4 data bytes and returns 4; a null message or one under 6 bytes
        /// gives null and 0.
        /// </summary>
        public int Parse(byte[] message, out object bodyData)
        {
            if (message == null || message.Length < 6)
            {
                bodyData = null;
                return 0;
            }
            var body = new MelsecRequestBody();
            bodyData = body;

            body.CpuMonitoringTimer = BitConverter.ToUInt16(message, 0);
            body.Command = BitConverter.ToUInt16(message, 2);
            body.SubCommand = BitConverter.ToUInt16(message, 4);
            body.DataBlocks = new byte[message.Length - 6];
            Array.Copy(message, 6, body.DataBlocks, 0, message.Length - 6);
            return body.DataBlocks.Length;
        }

        public byte[] Compose(MelsecRequestBody body)
        {
            // DataBlocks must not be null; an empty array gives a 6-byte buffer.
            byte[] buffer = new byte[body.DataBlocks.Length + 6];

            var t = BitConverter.GetBytes(body.CpuMonitoringTimer);
            buffer[0] = t[0];
            buffer[1] = t[1];

            var c = BitConverter.GetBytes(body.Command);
            buffer[2] = c[0];
            buffer[3] = c[1];

            var sc = BitConverter.GetBytes(body.SubCommand);
            buffer[4] = sc[0];
            buffer[5] = sc[1];

            Array.Copy(body.DataBlocks, 0, buffer, 6, body.DataBlocks.Length);
            return buffer;
        }
    }
}
