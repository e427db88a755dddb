/*
 * Terminal connection settings read from the JSON terminal section. The constructor's defaults (an
 * empty address, ports 4100 to 4103 and log level 1) apply to any key the file omits. CBThread
 * passes the address, the four ports and the log level to the terminal client.
 */
using System;
using System.Text.Json.Serialization;

namespace payment_device_ccvinsync
{
    class MIDARIAInSyncTerminalParam
    {
        public byte MIDARIALogLevel { get; set; }

        public byte ClearingHour { get; set; }

        public byte ClearingMinute { get; set; }

        public String IpAddress { get; set; }

        public UInt16 Port0a { get; set; }

        public UInt16 Port1a { get; set; }


        public UInt16 Port0b { get; set; }

        public UInt16 Port1b { get; set; }

        [JsonInclude]
        public bool ForceTMSCallAtStartup { get; set; }

        public bool CanSessionBeClosed { get; set; }

        public MIDARIAInSyncTerminalParam()
        {
            MIDARIALogLevel = 1;
            ClearingHour = 0;
            ClearingMinute = 0;
            IpAddress = "";
            Port0a = 4100;
            Port1a = 4102;
            Port0b = 4101;
            Port1b = 4103;
            ForceTMSCallAtStartup = false;
            CanSessionBeClosed = false;

        }
    }
}
