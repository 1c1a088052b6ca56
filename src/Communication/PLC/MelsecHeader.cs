/*
 * Property bag for the header fields of a Melsec frame: frame type, subheader, serial number,
 * routing fields and data length, with no parsing or composing logic.
 */
using System;

namespace Calmefen.Common.Communication.PLC
{
    public class MelsecHeader
    {
        public eProtocolType FrameType { get; set; }
        public UInt16 SubHeader { get; set; }

        public UInt16 SerialNo { get; set; }  // 0000: Not Used
        public byte NetworkNo { get; set; }
        public byte PCNo { get; set; }
        public UInt16 DestModuleIONo { get; set; }
        public byte DestModuleStationNo { get; set; }
        public UInt16 DataLength { get; set; }
    }
}
