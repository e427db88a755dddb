namespace draveza.model.Receipt
{
    /// <summary>
    /// Class that represents the data for a specific printer.
    /// </summary>
    public class PrinterInfo
    {
        /// <summary>
        /// Gets or sets the name of the printer.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the port of the printer.
        /// </summary>
        public string Port { get; set; }
    }
}
