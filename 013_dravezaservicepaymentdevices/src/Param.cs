/*
 * Defines the JSON configuration of the coin acceptor and checks it after loading. LoadParam
 * deserializes a whole file into Param, whose global and coinAcceptor sections match the JSON
 * properties with the same names. CheckParams then logs the global values and normalises the
 * channel table to exactly 16 entries. Amounts and channel values are whole cents; the device
 * divides them by 100.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using draveza.model;
using draveza.model.Velbetro;

namespace draveza.service.payment.devices
{
    class Param
    {
        public ParamGlobal global { get; set; }
        public ParamCoinAcceptor coinAcceptor { get; set; }

        private const string ModuleName = "Param";

        public static Param LoadParam(String fileName)
        {
            var toReturn = new Param();
            // Uses default System.Text.Json options, so property names must match case exactly. A
            // file containing only null yields null.
            return JsonSerializer.Deserialize<Param>(System.IO.File.ReadAllText(fileName));
        }

        /// <summary>
        /// Throws if either section is absent from the JSON, because both are dereferenced here.
        /// </summary>
        public void CheckParams()
        {
            global.CheckParams();

            coinAcceptor.CheckParams();
        }
    }

    class ParamCoinAcceptor
    {
        private const String ModuleName = "ParamCoinAcceptor";
      
        public UInt32[] ChannelValue { get; set; }

        /// <summary>
        /// Read from the enum member's name as a string, not from its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public VelbetroBoardType PrimaryBoard { get; set; }

        /// <summary>
        /// Copies up to 16 channel values. A missing or short array sets the missing entries to 0
        /// with a warning, and entries past the 16th are dropped. Example: [10, 20, 50] gives
        /// channels 1 to 3 those values and channels 4 to 16 the value 0.
        /// </summary>
        public void CheckParams()
        {
            UInt32[] tmp = new uint[16];

            for (int i = 0; i < 16; ++i)
            {
                try
                {
                    tmp[i] = ChannelValue[i];
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE Channel " + (i + 1).ToString() + " value=" + tmp[i].ToString());
                }
                catch
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "CheckParams WARNING no money value set for channel " + (i + 1).ToString() + ", using default");
                    tmp[i] = 0;
                }
            }

            ChannelValue = tmp;
        }
    }

    class ParamGlobal
    {
        private const String ModuleName = "ParamGlobal";

        public LogFile.eLogLevel LogLevel { get; set; }
        public UInt32 LogKeepDays { get; set; }
        /// <summary>
        /// In cents: 150 means 1.50.
        /// </summary>
        public UInt32 MinAmount { get; set; }
        public UInt32 MaxAmount { get; set; }

        /// <summary>
        /// Has no setter, so its value comes from the constructor and any value in the JSON is not
        /// applied.
        /// </summary>
        public String LogFilePath { get; }

        public String TicketPath { get; }

        /// <summary>
        /// These defaults stay for any value the JSON omits: WARNING level, 15 days of logs, and 0
        /// for both amounts.
        /// </summary>
        public ParamGlobal()
        {
            LogLevel = LogFile.eLogLevel.WARNING;
            MinAmount = 0;
            LogKeepDays = 15;
            MaxAmount = 0;
            LogFilePath = toolkit.ProjectInformations.Instance.GetLogFolder();
            TicketPath = toolkit.ProjectInformations.Instance.GetPaymentReceiptFolder();
        }

        public void CheckParams()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogLevel=" + LogLevel.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MinAmount=" + MinAmount.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MaxAmount=" + MaxAmount.ToString());
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogFilePath=" + LogFilePath);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE TicketPath=" + TicketPath);
        }
    }
}
