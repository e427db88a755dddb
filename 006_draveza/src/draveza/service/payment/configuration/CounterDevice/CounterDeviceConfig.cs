/*
 * Holds the payment counter device settings as plain properties, which
 * CounterDeviceConfigurationParser fills and then adjusts after loading.
 */
namespace draveza.service.payment.configuration.CounterDevice
{
    public class CounterDeviceConfig
    {
        public decimal AmountBase { get; set; }

        public int PinNb { get; set; }

        /// <summary>
        /// Backing field for CurrentCounter; it starts at zero until something sets it.
        /// </summary>
        private decimal cv = 0;
        public decimal CurrentCounter
        {
            get => cv;
            set => cv = value;
        }

        public string ScriptPath { get; set; }

        public string DockerScriptPath { get; set; }

        public string QueuePath { get; set; }

        public bool DisableCounterDevice { get; set; }

        public string CounterFilePath { get; set; }
    }
}
