/*
 * Plain data holders for both sides of a Melsec exchange: a request body with CPU monitoring
 * timer, command, subcommand and raw data, and a reply body with completion code, error
 * information and raw data. None of these types encode or decode bytes themselves.
 */
using System;

namespace Calmefen.Common.Communication.PLC
{
    public class MelsecReplyBody
    {
        public UInt16 CompleteCode { get; set; }

        //
        // Request - QnA 3E/4E Error Information From 5000
        //
        public MelsecErrorInformation ErrorInfo { get; set; }
        

        public byte[] DataBlocks { get; set; }  // Variable byte size
    }

    public class MelsecErrorInformation
    {
        public byte NetworkNo { get; set; }
        public byte PCNo { get; set; }
        public UInt16 DestModuleIONo { get; set; }
        public byte DestModuleStationNo { get; set; }
        public UInt16 Command { get; set; }
        public UInt16 SubCommand { get; set; }
    }

    public class MelsecRequestBody
    {
        public UInt16 CpuMonitoringTimer { get; set; }
        public UInt16 Command { get; set; }
        public UInt16 SubCommand { get; set; }

        public byte[] DataBlocks { get; set; }  // Variable byte size
    }
}
