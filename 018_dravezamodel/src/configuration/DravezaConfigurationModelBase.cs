namespace draveza.model.configuration
{
    /// <summary>
    /// Base class for configuration model.
    /// </summary>
    public abstract class DravezaConfigurationModelBase
    {
        /// <summary>
        /// Gets or sets the FileVersion value.
        /// </summary>
        public string FileVersion { get; set; }
    }
}
