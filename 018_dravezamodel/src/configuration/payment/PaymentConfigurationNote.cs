using System.Collections.Generic;

namespace draveza.model.configuration.payment
{
    /// <summary>
    /// Model to map the /Payment/PaymentConfigurationNote.xml file in ther Config folder
    /// </summary>
    public class PaymentConfigurationNote : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Structure to map the Global tag
        /// </summary>
        public Global Global { get; set; }

        /// <summary>
        /// Structure to map the NoteReader tag
        /// </summary>
        public NoteReader NoteReader { get; set; }
    }

    /// <summary>
    /// Structure to map the NoteReader tag
    /// </summary>
    public class NoteReader
    {
        /// <summary>
        /// Gets or sets the PortName of the bill acceptor
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Gets or sets the BaudRate of the port
        /// </summary>
        public uint BaudRate { get; set; }

        /// <summary>
        /// Gets or sets the address of the bill acceptor
        /// </summary>
        public int DeviceAddress { get; set; }

        /// <summary>
        /// Gets or sets the Crypt key
        /// </summary>
        public List<int> CryptKey { get; set; }

        /// <summary>
        /// Gets or sets a list of channels inhibition
        /// </summary>
        public List<bool> InhibitChannel { get; set; }

        /// <summary>
        /// Gets or sets a list of channel values
        /// </summary>
        public List<uint> ChannelValue { get; set; }

        /// <summary>
        /// Unlike CoinAcceptor, these lists have no initializer and stay null after this
        /// constructor.
        /// </summary>
        public NoteReader() { }

        /// <summary>
        /// Model for a confnote reader
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="cryptKey"></param>
        /// <param name="inhibitChannel"></param>
        /// <param name="channelValue"></param>
        public NoteReader(string portName, uint baudRate, int deviceAddress, List<int> cryptKey, List<bool> inhibitChannel, List<uint> channelValue)
        {
            PortName = portName;
            BaudRate = baudRate;
            DeviceAddress = deviceAddress;
            // The key list is stored by reference, not copied; null passes straight through.
            CryptKey = cryptKey;
            InhibitChannel = inhibitChannel;
            // Nothing requires the channel lists to match in length.
            ChannelValue = channelValue;
        }
    }
}
