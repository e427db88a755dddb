/*
 * Holds global settings read from JSON: log level, amount bounds and currency. The constructor
 * sets defaults that values in the file then override. Both folder paths are excluded from JSON
 * and come from the project information singleton when the object is built.
 */
using Elvotor.Util;
using draveza.toolkit;
using System.Text.Json.Serialization;

namespace payment_device_ccvinsync
{
    class MIDARIAInSyncGlobalParam
    {
        public LogFile.eLogLevel LogLevel { get; set; }

        public uint MinAmount { get; set; }

        public uint MaxAmount { get; set; }

        public string Currency { get; set; }

        [JsonIgnore]
        public string LogFilePath { get; }

        [JsonIgnore]
        public string TicketPath { get; }

        public MIDARIAInSyncGlobalParam()
        {
            LogLevel = LogFile.eLogLevel.WARNING;
            Currency = "CHF";

            LogFilePath = ProjectInformations.Instance.GetLogFolder();
            TicketPath = ProjectInformations.Instance.GetPaymentReceiptFolder();
        }
    }
}
