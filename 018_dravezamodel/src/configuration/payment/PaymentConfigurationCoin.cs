using System.Collections.Generic;

namespace draveza.model.configuration.payment
{
    /// <summary>
    /// Model to map the /Payment/PaymentConfigurationCoin.xml file in the Config folder
    /// </summary>
    public class PaymentConfigurationCoin : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Structure to map the Global tag
        /// </summary>
        public Global Global { get; set; }

        /// <summary>
        /// Structure to map the CoinAcceptor tag
        /// </summary>
        public CoinAcceptor CoinAcceptor { get; set; }
    }

    /// <summary>
    /// Structure to map the Global tag
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Gets or sets the LogFilePath value
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// Gets or sets the TicketPath value
        /// </summary>
        public string TicketPath { get; set; }

        /// <summary>
        /// Gets or sets the LogLevel value
        /// </summary>
        public int LogLevel { get; set; }

        /// <summary>
        /// Gets or sets the MinAmount value
        /// </summary>
        public int MinAmount { get; set; }

        /// <summary>
        /// Gets or sets the MaxAmount value
        /// </summary>
        public int MaxAmount { get; set; }

        /// <summary>
        /// Parameterless constructor for deserializers; paths stay null and the amounts 0.
        /// </summary>
        public Global() { }

        /// <summary>
        /// Global model for the payment config
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="minAmount"></param>
        /// <param name="maxAmount"></param>
        public Global(int logLevel, int minAmount, int maxAmount)
        {
            // This constructor leaves LogFilePath and TicketPath null.
            LogLevel = logLevel;
            MinAmount = minAmount;
            // minAmount and maxAmount are stored as given, with no check that one does not exceed
            // the other.
            MaxAmount = maxAmount;
        }
    }

    /// <summary>
    /// Structure to map the CoinAcceptor tag
    /// </summary>
    public class CoinAcceptor
    {
        /// <summary>
        /// Gets or sets the PortName of the coin acceptor
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Gets or sets the BaudRate of the port
        /// </summary>
        public uint BaudRate { get; set; }

        /// <summary>
        /// Gets or sets the address of the coin acceptor
        /// </summary>
        public int DeviceAddress { get; set; }

        /// <summary>
        /// Gets or sets a list of channels inhibition
        /// </summary>
        public List<bool> InhibitChannel { get; set; } = new List<bool>();

        /// <summary>
        /// Gets or sets a list of channel values
        /// </summary>
        public List<uint> ChannelValue { get; set; } = new List<uint>();

        /// <summary>
        /// Keeps both channel lists empty rather than null.
        /// </summary>
        public CoinAcceptor() { }

        /// <summary>
        /// Model for a coin acceptor
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="inhibitChannel"></param>
        /// <param name="channelValue"></param>
        public CoinAcceptor(string portName, uint baudRate, int deviceAddress, List<bool> inhibitChannel, List<uint> channelValue)
        {
            PortName = portName;
            // BaudRate is a uint here, while ComType and SettingsData use int.
            BaudRate = baudRate;
            DeviceAddress = deviceAddress;
            // The caller's lists replace the empty defaults by reference; passing null leaves them
            // null.
            InhibitChannel = inhibitChannel;
            // Nothing requires InhibitChannel and ChannelValue to have the same length.
            ChannelValue = channelValue;
        }
    }
}
