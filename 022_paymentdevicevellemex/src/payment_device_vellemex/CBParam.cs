/*
 * Holds settings for logging, amount limits, a host connection, a terminal identifier, a currency
 * and clearing hours, filled with defaults by the constructor and then overwritten from a JSON
 * file by LoadParam.
 */
using draveza.toolkit;
using Elvotor.Util;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace payment_device_vellemex
{
    internal class CBParam
    {
        public LogFile.eLogLevel LogLevel { get; set; }
        public uint LogKeepDays { get; set; }
        public uint MinAmount { get; set; }
        public uint MaxAmount { get; set; }
        public string LogFilePath { get; }
        public string TicketPath { get; }
        public string Host { get; set; }
        public ushort Port { get; set; }
        public uint TerminalID { get; set; }
        public ushort Currency { get; set; }
        public byte ClearingStartHour { get; set; }
        public byte ClearingStopHour { get; set; }

        public CBParam()
        {
            LogLevel = LogFile.eLogLevel.WARNING;
            LogKeepDays = 15;
            MinAmount = 0;
            MaxAmount = 0;
            Currency = 978; // Euros
            LogFilePath = ProjectInformations.Instance.GetLogFolder();
            TicketPath = ProjectInformations.Instance.GetPaymentReceiptFolder();
        }

        public static CBParam LoadParam(string fileName)
        {
            var res = new CBParam();
            string jsonString = File.ReadAllText(fileName);

            // System.Text.Json builds the object through the parameterless constructor, so keys
            // missing from the file keep the defaults above, and the get-only LogFilePath and
            // TicketPath are never set from the file.
            return JsonSerializer.Deserialize<CBParam>(jsonString);
        }
        
    }
}
