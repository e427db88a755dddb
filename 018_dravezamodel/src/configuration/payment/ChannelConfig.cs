namespace draveza.model.configuration.payment
{
    /// <summary>
    /// Class that represents the data for a chanel.
    /// </summary>
    public class ChannelConfig : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Gets or sets the Index of the chanel.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Gets or sets the chanel id.
        /// </summary>
        public float ChannelId { get; set; }
        /// <summary>
        /// Gets or sets the chanelactive value.
        /// </summary>
        public bool ChannelActive { get; set; }
        /// <summary>
        /// Default constructor
        /// </summary>
        public ChannelConfig(int index, float channelId, bool channelActive)
        {
            // There is no parameterless constructor, so a deserializer must be able to call this
            // one.
            Index = index;
            // ChannelId is a float, so integer ids above 16,777,216 are no longer stored exactly.
            ChannelId = channelId;
            ChannelActive = channelActive;
        } 
    }
}
