using draveza.service.payment.configuration;
using Microsoft.Extensions.Logging;

namespace draveza.service.payment.device
{
    public class TestDeviceConfiguration
    {
        /// <summary>
        /// Delay passed to Thread.Sleep before the outcome; -1 waits forever and any other negative
        /// value throws.
        /// </summary>
        public int TimeMsToInsert { get; set; }
        /// <summary>
        /// True reports the money as inserted; false refuses the payment and moves the device to
        /// Error.
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// IsCounted from the device point of view.
        /// Will be used if UpdateFromConfigFile is set.
        /// </summary>
        public bool IsCounted { get; set; }

        /// <summary>
        /// IsRefundable from the device point of view.
        /// Will be used if UpdateFromConfigFile is set.
        /// </summary>
        public bool CanRefund { get; set; }

        /// <summary>
        /// PaymentType returned by GetPaymentType.
        /// Configuration SHOULD be re-generated if changed.
        /// </summary>
        public PaymentType TypeToReturn { get; set; } = PaymentType.Coin;

        /// <summary>
        /// Can the current session be closed.
        /// Will be used if UpdateFromConfigFile is set.
        /// </summary>
        public bool CanBeClosed { get; set; } = true;

        /// <summary>
        /// When false, the file is not re-read per insertion and the device keeps its current
        /// IsCounted, CanRefund and CanSessionBeClosed values.
        /// </summary>
        public bool UpdateFromConfigFile { get; set; } = true;

        /// <summary>
        /// InternetNeeded from the device point of view.
        /// Configuration SHOULD be re-generated if changed.
        /// </summary>
        public bool InternetNeeded { get; set; }

    }

    public class TestDeviceConfigurationParser : ConfigurationParserBase<TestDeviceConfiguration>
    {
        public TestDeviceConfigurationParser(ILogger<TestDeviceConfigurationParser> logger) : base(logger)
        {
        }
    }
}
