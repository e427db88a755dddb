using System.Collections.Generic;

namespace draveza.model.configuration.receipt
{
    /// <summary>
    /// Model to map the ReceiptConfiguration.xml file in the Config folder
    /// </summary>
    public class ReceiptConfiguration : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Settings and Printers stay null when their tags are absent; only the inner lists get
        /// defaults.
        /// </summary>
        public SettingsType Settings { get; set; }

        /// <summary>
        /// The printers to driven by the app
        /// </summary>
        public PrintersType Printers { get; set; }
    }

    /// <summary>
    /// Model to map the Settings tag
    /// </summary>
    public class SettingsType
    {
        /// <summary>
        /// Model of the receipt
        /// </summary>
        public string ReceiptModelFolderPath { get; set; }

        /// <summary>
        /// Normal receipt model
        /// </summary>
        public string NormalReceiptFileName { get; set; }

        /// <summary>
        /// Coupon (discount if the user goes to the respective site) receipt model
        /// </summary>
        public string CouponReceiptFileName { get; set; }

        /// <summary>
        /// Receipt model
        /// </summary>
        public string CouponFileName { get; set; }

        /// <summary>
        /// Receipt with QR code used by the user to have a discount
        /// </summary>
        public string EmailReceiptFileName { get; set; }

        /// <summary>
        /// Receipt sended in the user by SMS
        /// </summary>
        public string SmsReceiptFileName { get; set; }

        public string OutputPluginsSchema { get; set; }

        /// <summary>
        /// Text file to generate
        /// </summary>
        public ReceiptFormatType ReceiptFormat { get; set; }

        /// <summary>
        /// LogLevel is a string here but an int in the payment Global model, so values are not
        /// interchangeable.
        /// </summary>
        public string LogLevel { get; set; }
    }

    /// <summary>
    /// Model to map the ReceiptFormat tag
    /// </summary>
    public class ReceiptFormatType
    {
        /// <summary>
        /// Explain to the user the types of discounts available
        /// </summary>
        public string SoftenerOptionName { get; set; }

        public string PromotionLineSeparator { get; set; }
        public string OptionLineSeparator { get; set; }
        public string ProductlineSeparator { get; set; }
        /// <summary>
        /// Separators and the pad are kept as raw text, so surrounding spaces are significant.
        /// </summary>
        public string PrinterPad { get; set; }
    }

    /// <summary>
    /// Model to map the Printers tag
    /// </summary>
    public class PrintersType
    {
        public string PrinterPluginsFileSchema { get; set; }

        /// <summary>
        /// Initialized empty, so a printer section without entries yields an empty list, not null.
        /// </summary>
        public List<Printer> PrinterList { get; set; } = new List<Printer>();
    }

    /// <summary>
    /// Model to map the Printer tag
    /// </summary>
    public class Printer
    {
        public string PrinterId { get; set; }
        public bool RawMod { get; set; }
        public int NbBytesSentThresholdBeforePause { get; set; }
        public bool OnlyASCII { get; set; }
        public int DelayInMsForPause { get; set; }
        public CommandMappingsType CommandMappings { get; set; }
        public int MaxColumn { get; set; }
        public string PrinterFont { get; set; }
        /// <summary>
        /// Printer and computer code pages are both plain strings; nothing here checks them.
        /// </summary>
        public CodePage CodePage { get; set; }
    }

    /// <summary>
    /// Model to map the CommandMappings tag
    /// </summary>
    public class CommandMappingsType
    {
        /// <summary>
        /// Initialized empty, so a mapping section without entries yields an empty list.
        /// </summary>
        public List<CommandMapping> CommandMappingList { get; set; } = new List<CommandMapping>();
    }

    /// <summary>
    /// Model to map the CommandMapping tag
    /// </summary>
    public class CommandMapping
    {
        public string Name { get; set; }
        public string Frame { get; set; }
    }

    /// <summary>
    /// Model to map the CodePage tag
    /// </summary>
    public class CodePage
    {
        public string Printer { get; set; }
        public string Computer { get; set; }
    }
}
