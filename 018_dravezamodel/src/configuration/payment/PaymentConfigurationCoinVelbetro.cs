using System.Collections.Generic;

namespace draveza.model.configuration.payment
{
    /// <summary>
    /// Model to map the PaymentConfigurationCoinVelbetro.xml file in the Config folder
    /// </summary>
    public class PaymentConfigurationCoinVelbetro : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Structure to map the Global tag
        /// </summary>
        public Global Global { get; set; }

        /// <summary>
        /// Structure to map the CoinAcceptor tag
        /// </summary>
        public CoinAcceptorVelbetro CoinAcceptor { get; set; }
    }

    /// <summary>
    /// Structure to map the CoinAcceptor tag
    /// </summary>
    public class CoinAcceptorVelbetro
    {
        /// <summary>
        /// Gets or sets the name of the PrimaryBoard
        /// </summary>
        public string PrimaryBoard { get; set; }

        /// <summary>
        /// Gets or sets a list of channel values
        /// </summary>
        public List<uint> ChannelValue { get; set; } = new List<uint>();

        /// <summary>
        /// Leaves ChannelValue empty and PrimaryBoard null.
        /// </summary>
        public CoinAcceptorVelbetro() { }

        /// <summary>
        /// Model for a coin acceptor
        /// </summary>
        /// <param name="primaryBoard"></param>
        /// <param name="channelValue"></param>
        public CoinAcceptorVelbetro(string primaryBoard, List<uint> channelValue)
        {
            // PrimaryBoard is a string, not a VelbetroBoardType value, so no enum check applies.
            PrimaryBoard = primaryBoard;
            // Stores the caller's list itself, so later changes to it show here; null replaces the
            // empty default.
            ChannelValue = channelValue;
        }
    }
}
