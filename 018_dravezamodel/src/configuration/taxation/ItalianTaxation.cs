namespace draveza.model.configuration.taxation
{
    /// <summary>
    /// Model to map the Taxation Italy tag
    /// </summary>
    public class ItalianTaxation
    {
        /// <summary>
        /// Kept as free text; no format is enforced by this model.
        /// </summary>
        public string Period { get; set; }

        public string MachineSerialNumber { get; set; }

        public string MachineModelNumber { get; set; }

        public string VendorName { get; set; }
    }
}
