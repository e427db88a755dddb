using Elvotor.Util;
using draveza.toolkit;

namespace payment_device_coinacceptor_cctalk
{
    /// <summary>
    /// Parameters common to all jobs.
    /// </summary>
    class ParamGlobal
    {

        /// <summary>
        /// Name used for log functions.
        /// </summary>
        private const string ModuleName = "ParamGlobal";

        /// <summary>
        /// Log verbosity
        /// </summary>
        public LogFile.eLogLevel LogLevel { get; set; }

        /// <summary>
        /// Number of kept log files
        /// </summary>
        public uint LogKeepDays { get; set; }

        /// <summary>
        /// Log file path
        /// </summary>
        public string LogFilePath { get; }

        /// <summary>
        /// Minimum authorized amount
        /// </summary>
        public uint MinAmount { get; set; }

        /// <summary>
        /// Maximum authorized amount
        /// </summary>
        public uint MaxAmount { get; set; }

        /// <summary>
        /// Ticket files path
        /// </summary>
        public string TicketPath { get; }


        /// <summary>
        /// Constructor. Set default values for parameters.
        /// </summary>
        public ParamGlobal()
        {
            // System.Text.Json runs this constructor before applying the file, so keys absent from
            // the JSON keep these defaults. By default LogLevel is read from the JSON as its
            // number, 0 to 5.
            LogLevel = LogFile.eLogLevel.WARNING;
            MinAmount = 0;
            MaxAmount = 0; // No limitation
            LogKeepDays = 15;
            // LogFilePath and TicketPath have no setter, so the deserializer leaves them at the
            // values set here whatever the JSON holds.
            LogFilePath = ProjectInformations.Instance.GetLogFolder();
            TicketPath = ProjectInformations.Instance.GetPaymentReceiptFolder();

        }

        /// <summary>
        /// Log the parameter values.
        /// </summary>
        public void CheckParams()
        {
            // 1. LodLevel
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogLevel=" + LogLevel.ToString());
            // 2. LogKeepDays
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogKeepDays=" + LogKeepDays.ToString());
            // 3. MinAmount
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MinAmount=" + MinAmount.ToString());
            // 4. MaxAmount
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE MaxAmount=" + MaxAmount.ToString());
            // 5. LogFilePath
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE LogFilePath=" + LogFilePath);
            // 6. TicketPath
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CheckParams NOTICE TicketPath=" + TicketPath);

        }

    }

}
