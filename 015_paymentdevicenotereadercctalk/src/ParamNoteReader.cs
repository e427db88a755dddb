/*
 * Holds the note reader settings from JSON: per-channel inhibit flags and values, device address,
 * serial port, baud rate and an optional key. CheckParams logs the channel settings and rebuilds
 * both channel arrays at exactly 16 entries.
 */
using Elvotor.Util;

namespace payment_device_notereader_cctalk
{
    class ParamNoteReader
    {
        public bool[] InhibitChannel { get; set; }
        public uint[] ChannelValue { get; set; }
        public byte DeviceAddress { get; set; }
        public string? PortName { get; set; }
        public uint BaudRate { get; set; }
        public uint[]? CryptKey { get; set; }

        private const string ModuleName = "ParamNoteReader";

        /// <summary>
        /// Display param into the log file
        /// </summary>
        public void CheckParams()
        {
            bool[] inhibit = new bool[16];
            uint[] money = new uint[16];

            for (int i = 0; i < 16; i++)
            {

                // A null or short array throws on access, and the catch gives that channel the
                // default: inhibited, with value 0. A 3-entry ChannelValue therefore leaves
                // channels 4 to 16 at 0, and StartupProcedure then reads those values from the
                // device. Entries past 16 are dropped.
                try
                {
                    inhibit[i] = this.InhibitChannel[i];
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE Channel " + (i + 1) + " inhibit=" + inhibit[i]);
                }
                catch
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "CheckParams WARNING no inhibit value set for channel " + (i + 1) + ", using default");
                    inhibit[i] = true;
                }

                try
                {
                    money[i] = this.ChannelValue[i];
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE Channel " + (i + 1) + " value=" + money[i]);
                }
                catch
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "CheckParams WARNING no money value set for channel " + (i + 1) + ", using default");
                    money[i] = 0;
                }
            }

            this.InhibitChannel = inhibit;
            this.ChannelValue = money;
        }
    }
}
