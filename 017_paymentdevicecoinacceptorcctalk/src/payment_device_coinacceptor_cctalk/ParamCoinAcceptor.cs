using Elvotor.Util;

namespace payment_device_coinacceptor_cctalk
{
    /// <summary>
    /// Parameters specific to coin acceptor job.
    /// </summary>
    class ParamCoinAcceptor
    {
        /// <summary>
        /// Name used for log functions.
        /// </summary>
        private const string ModuleName = "ParamCoinAcceptor";

        /// <summary>
        /// List of channel inhibited
        /// </summary>
        public bool[] InhibitChannel { get; set; }

        /// <summary>
        /// List of money value of each channel
        /// </summary>
        public uint[] ChannelValue { get; set; }

        /// <summary>
        /// CCTalk address of the device
        /// </summary>
        public byte DeviceAddress { get; set; }

        /// <summary>
        /// Name of the port connected to device
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Baud rate of the serial link to device
        /// </summary>
        public uint BaudRate { get; set; }

        /// <summary>
        /// Check values and use default for mising values.
        /// </summary>
        public void CheckParams()
        {
            // Check InhibitChannel and ChannelValue
            bool[] InhibitChannel = new bool[16];
            // Copies exactly 16 entries, and extra configured entries are dropped. A missing or
            // short array throws for the missing indexes, which then take the defaults.
            uint[] ChannelValue = new uint[16];
            for (int ii = 0; ii < 16; ii++)
            {
                try
                {
                    InhibitChannel[ii] = this.InhibitChannel[ii];
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE Channel " + (ii + 1).ToString() + " inhibit=" + InhibitChannel[ii].ToString());
                }
                catch
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "CheckParams WARNING no inhibit value set for channel " + (ii + 1).ToString() + ", using default");
                    // Default for a channel without settings: inhibited, with value 0.
                    // StartupProcedure then asks the device for the value.
                    InhibitChannel[ii] = true;
                }
                try
                {
                    ChannelValue[ii] = this.ChannelValue[ii];
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE Channel " + (ii + 1).ToString() + " value=" + ChannelValue[ii].ToString());
                }
                catch
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "CheckParams WARNING no money value set for channel " + (ii + 1).ToString() + ", using default");
                    ChannelValue[ii] = 0;
                }
            }
            // After this, both arrays are always 16 long. StartupProcedure indexes them without
            // bounds checks.
            this.InhibitChannel = InhibitChannel;
            this.ChannelValue = ChannelValue;

        }

    }
}
