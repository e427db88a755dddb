/*
 * Holds the global settings read from JSON: log level, log retention days, amount limits, and the
 * log and receipt folders. The constructor sets the defaults, and CheckParams writes every value
 * to the log.
 */
using Elvotor.Util;

namespace payment_device_notereader_cctalk
{
    class ParamGlobal
    {
        public LogFile.eLogLevel LogLevel { get; set; }
        public uint LogKeepDays { get; set; }
        public uint MinAmount { get; set; }
        public uint MaxAmount { get; set; }
        /// <summary>
        /// These two have no setter, so JSON deserialization leaves them at the folders the
        /// constructor takes from ProjectInformations.
        /// </summary>
        public string LogFilePath { get; }
        public string TicketPath { get; }

        private const string ModuleName = "ParamGlobal";

        public ParamGlobal()
        {
            // Defaults used for any setting missing from the JSON are WARNING logging, 15 days of
            // logs and both amounts at 0.
            this.LogLevel = LogFile.eLogLevel.WARNING;
            this.MinAmount = 0; //low value
            this.MaxAmount = 0; //high value
            this.LogKeepDays = 15;
            this.LogFilePath = draveza.toolkit.ProjectInformations.Instance.GetLogFolder();
            this.TicketPath = draveza.toolkit.ProjectInformations.Instance.GetPaymentReceiptFolder();
        }

        /// <summary>
        /// Display param into the log file
        /// </summary>
        public void CheckParams()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogLevel=" + this.LogLevel);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogKeepDays=" + this.LogKeepDays);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MinAmount=" + this.MinAmount);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MaxAmount=" + this.MaxAmount);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogFilePath=" + this.LogFilePath);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE TicketPath=" + this.TicketPath);
        }
    }
}
