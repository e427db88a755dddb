using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;

namespace draveza.model.configuration.receipt
{
    /// <summary>
    /// Model to map the ReceiptStaticConfiguration.xml file in the Config folder
    /// </summary>
    public class ReceiptStaticConfiguration : DravezaConfigurationModelBase
    {
        public AvailabilityType Availability { get; set; }

        public ComType Com { get; set; }

        public Settings Settings { get; set; }

        public bool CouponEnabled { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null when the tag is absent.
        /// </summary>
        public List<string> DisabledPlugins { get; set; }

        public string SelectedPrinter { get; set; }
    }

    /// <summary>
    /// Model to map the Availability tag
    /// </summary>
    public class AvailabilityType
    {
        public bool UseFakePrinter { get; set; }
        public bool AlwaysPaper { get; set; }
    }

    /// <summary>
    /// Model to map the ComType tag
    /// </summary>
    public class ComType
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        /// <summary>
        /// These are the System.IO.Ports enums, so configured values must be valid members of them.
        /// </summary>
        public StopBits ComStopBits { get; set; }
        public Parity ComParity { get; set; }
        public bool DetectPrinter { get; set; }

        /// <summary>
        /// The initializer sets -1; DefaultValue only tells serializers which value counts as the
        /// default.
        /// </summary>
        [DefaultValue(-1)]
        public int PortNumber { get; set; } = -1;
    }

    /// <summary>
    /// Model to map the Settings tag
    /// </summary>
    public class Settings
    {
        public ReceiptFormat ReceiptFormat { get; set; }
    }

    /// <summary>
    /// Model to map the ReceiptFormat tag
    /// </summary>
    public class ReceiptFormat
    {
        public string Header { get; set; }
        public string Footer { get; set; }
        public string VATRate { get; set; }
        public string DateFormat { get; set; }
    }
}
