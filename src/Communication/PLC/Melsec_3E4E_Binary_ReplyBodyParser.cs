/*
 * Reads and writes the body of a Melsec binary reply: a two-byte completion code, followed by
 * response data when the code is 0 or by error information otherwise.
 */
using System;
using System.Text;

namespace Calmefen.Common.Communication.PLC
{
    public class Melsec_3E4E_Binary_ReplyBodyParser : IMessageParser
    {
        /// <summary>
        /// Returns the response data length on success, and 0 for an error reply, an empty success
        /// reply or an unusable message; bodyData is null only for a null or under-2-byte message.
        /// </summary>
        public int Parse(byte[] message, out object bodyData)
        {
            if (message == null || message.Length < 2)
            {
                bodyData = null;
                return 0;
            }
            var body = new MelsecReplyBody();
            bodyData = body;

            body.CompleteCode = BitConverter.ToUInt16(message, 0);
            // E.g. the 6-byte message 00 00 01 02 03 04 gives DataBlocks of 4 bytes and returns 4.
            if (body.CompleteCode == 0)
            {
                if (message.Length > 2)
                {
                    // response data
                    body.DataBlocks = new byte[message.Length - 2];
                    Array.Copy(message, 2, body.DataBlocks, 0, message.Length - 2);
                    return body.DataBlocks.Length;
                }
                return 0;
            }
            else
            {
                // error infomation received
                body.ErrorInfo = new MelsecErrorInformation();
                body.ErrorInfo.NetworkNo = message[2];
                body.ErrorInfo.PCNo = message[3];
                body.ErrorInfo.DestModuleIONo = BitConverter.ToUInt16(message, 4);
                body.ErrorInfo.DestModuleStationNo = message[6];
                body.ErrorInfo.Command = BitConverter.ToUInt16(message, 7);
                body.ErrorInfo.SubCommand = BitConverter.ToUInt16(message, 9);
            }
            return 0;
        }

        /// <summary>
        /// When ErrorInfo is present it takes priority over DataBlocks and yields 11 bytes with the
        /// stored CompleteCode. Otherwise the code is written as 0 and the data follows, giving 2
        /// bytes for null DataBlocks.
        /// </summary>
        public byte[] Compose(MelsecReplyBody body)
        {
            byte[] buffer;
            if (body.ErrorInfo != null)
            {
                buffer = new byte[11];
                var cc = BitConverter.GetBytes(body.CompleteCode);
                buffer[0] = cc[0];
                buffer[1] = cc[1];
                buffer[2] = body.ErrorInfo.NetworkNo;
                buffer[3] = body.ErrorInfo.PCNo;
                var t = BitConverter.GetBytes(body.ErrorInfo.DestModuleIONo);
                buffer[4] = t[0];
                buffer[5] = t[1];
                buffer[6] = body.ErrorInfo.DestModuleStationNo;

                var c = BitConverter.GetBytes(body.ErrorInfo.Command);
                buffer[7] = c[0];
                buffer[8] = c[1];
                var sc = BitConverter.GetBytes(body.ErrorInfo.SubCommand);
                buffer[9] = sc[0];
                buffer[10] = sc[1];
            }
            else
            {
                buffer = new byte[body.DataBlocks == null ? 2 : body.DataBlocks.Length + 2];
                buffer[0] = 0;
                buffer[1] = 0;
                if (body.DataBlocks != null)
                {
                    Array.Copy(body.DataBlocks, 0, buffer, 2, body.DataBlocks.Length);
                }
            }
            return buffer;
        }
    }
}
