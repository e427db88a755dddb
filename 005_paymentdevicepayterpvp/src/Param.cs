/*
 * Loads configuration from a JSON file into a Param with a global section and a payter section,
 * then logs the values. LoadParam deserialises with System.Text.Json, and the section constructors
 * supply defaults for keys the file omits. CheckParams calls both sections, so both must be
 * present in the file. CBThread reads the payter address and port when it connects.
 */
using Elvotor.Util;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace payment_device_payterpvp
{
    class Param
    {
        private const string ModuleName = "Param";

        public ParamGlobal global { get; set; }
        public ParamPayter payter { get; set; }

        /// <summary>
        /// A missing file or malformed JSON throws to the caller. Default deserialisation is
        /// case-sensitive, so keys must match property names exactly, e.g. "IPaddress".
        /// </summary>
        public static Param LoadParam(string fileName)
        {
            string sampleString = File.ReadAllText(fileName);
            return JsonSerializer.Deserialize<Param>(sampleString);
        }

        public void CheckParams()
        {
            global.CheckParams();
            payter.CheckParams();
        }
    }

    class ParamGlobal
    {
        private const string ModuleName = "ParamGlobal";
        public LogFile.eLogLevel LogLevel { get; set; }
        public uint LogKeepDays { get; set; }
        public uint MinAmount { get; set; }
        public uint MaxAmount { get; set; }
        public string LogFilePath { get; set; }
        public string TicketPath { get; set; }

        /// <summary>
        /// These defaults stay in effect when the JSON omits the key.
        /// </summary>
        public ParamGlobal()
        {
            LogLevel = LogFile.eLogLevel.WARNING;
            MinAmount = 0;
            MaxAmount = 0;
            LogKeepDays = 15;
        }

        public void CheckParams()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogLevel=" + LogLevel.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogKeepDays=" + LogKeepDays.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MinAmount=" + MinAmount.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MaxAmount=" + MaxAmount.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogFilePath=" + LogFilePath);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE TicketPath=" + TicketPath);
        }
    }

    class ParamPayter
    {
        private const string ModuleName = "ParamPayter";
        public string IPaddress { get; set; }
        public ushort PortNumber { get; set; }
        public uint PaymentTimeoutMs { get; set; }


        /// <summary>
        /// The empty default address fails IPAddress.Parse in StartupProcedure, so the file must
        /// supply one.
        /// </summary>
        public ParamPayter()
        {
            IPaddress = "";
            PortNumber = 3183;
            PaymentTimeoutMs = 20000;
        }

        /// <summary>
        /// Only logs; no value is range-checked, and PaymentTimeoutMs is not logged.
        /// </summary>
        public void CheckParams()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE IPAddress=" + IPaddress);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE PortNumber=" + PortNumber.ToString());
        }
    }
}
