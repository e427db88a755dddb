/*
 * Holds the payment device settings with defaults from the constructor, and loads them from a JSON
 * file. LoadParam reads the whole file and lets System.Text.Json fill the settable properties; any
 * property the file omits keeps its constructor default. A missing or unreadable file throws from
 * File.ReadAllText, and nothing here catches it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using Elvotor.Util;
using draveza.toolkit;

namespace payment_device_nayaxmarshall
{
    class NayaxMarshallParam 
    {
        public LogFile.eLogLevel LogLevel { get; set; }
        public uint MinAmount { get; set; }
        public uint MaxAmount { get; set; }
        public uint LogKeepDays { get; set; }
        /// <summary>
        /// Get-only, so deserialization cannot change it; it always comes from ProjectInformations
        /// when the object is built.
        /// </summary>
        public string LogFilePath { get; }
        public string TicketPath { get; }
        public byte ScaleFactor { get; set; }
        public byte DecimalPlaces { get; set; }
        public string CommPort { get; set; }
        public int CommSpeed { get; set; }
        
        public NayaxMarshallParam()
        {
            LogLevel = LogFile.eLogLevel.WARNING;
            MinAmount = 0;
            MaxAmount = 0;
            LogKeepDays = 15;
            LogFilePath = ProjectInformations.Instance.GetLogFolder();
            TicketPath = ProjectInformations.Instance.GetPaymentReceiptFolder();
            // Scale 1 with 2 decimal places makes the MDB value-to-price conversion an identity.
            ScaleFactor = 1;
            DecimalPlaces = 2;
            CommPort = "";
            CommSpeed = 115200;
        }

        public static NayaxMarshallParam LoadParam(string fileName)
        {
            String jsonString = File.ReadAllText(fileName);
            NayaxMarshallParam jsonParam = JsonSerializer.Deserialize<NayaxMarshallParam>(jsonString);

            return jsonParam;
        }
    }
}
