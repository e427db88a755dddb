/*
 * Models the payment device JSON configuration. It holds a "global" block of device settings and a
 * "merchantParams" list, and the service and page use only the first entry of that list. The
 * service reads the whole object and writes it back, so settings the page never edits are saved as
 * they were loaded. The edit form's DataAnnotationsValidator checks the Required and Display
 * attributes on the merchant entry before a save is attempted.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace IxdaraConfigurator.Data
{
    public class IxdaraData
    {
        [JsonPropertyName("global")]
        public GlobalData? Global {get; set;}
        [JsonPropertyName("merchantParams")]
        public List<MerchantParamsData>? MerchantParams {get; set;}    
    }

    /// <summary>
    /// These properties have no JsonPropertyName, so with default options each is matched only
    /// under exactly its own name; a missing key leaves the default value.
    /// </summary>
    public class GlobalData
    {
        public int LogLevel { get; set; }
        public bool TicketPrintingAvailable { get; set; }
        public string? MaintenanceTimeStart { get; set; }
        public string? MaintenanceTimeStop { get; set; }
        public string? IxdaraClientPath { get; set; }
        public string? IxdaraTraceFilePath { get; set; }
        public int IxdaraTraceFileMaxSize { get; set; }
        public bool IxdaraAllowTestCards { get; set; }
        public int IxdaraWaitCardTimeoutSec { get; set; }
        public int AutorisationTimeoutMs { get; set; }
        public int NoReceiptTimeoutMs { get; set; }
        public int CardInsertionTimeoutMs { get; set; }
        public int RecordTimeoutMs { get; set; }
        public int ResetTimeoutMs { get; set; }
        public int PaymentMediaAllowed { get; set; }
    }

    public class MerchantParamsData
    {
        [Required]
        [Display(Name = "Ilot")]
        public string NumIlot { get; set; }
        /// <summary>
        /// Required on an int is always met because a value type is never null; a missing key
        /// deserializes to 0.
        /// </summary>
        [Required]
        [Display(Name = "Id station")]
        public int IdStation { get; set; }

        [Required]
        [Display(Name = "Primary IP address")]
        [JsonPropertyName("ServerIPAddressPrimary")]
        public string ServerIpAddressPrimary { get; set; }
        [Required]
        [Display(Name = "Primary port")]
        public int ServerPortPrimary { get; set; }
        [Required]
        [Display(Name = "Secondary IP address")]
        public string ServerIpAddressSecondary { get; set; }
        [Required]
        [Display(Name = "Secondary port")]
        public int ServerPortSecondary { get; set; }

        /// <summary>
        /// The page writes this in dd/MM/yy form, and it is one of the inputs to the signature
        /// checksum.
        /// </summary>
        [Required]
        [Display(Name = "Installation date")]
        public string InstallationDate { get; set; }
        /// <summary>
        /// Must equal the hex checksum of the ilot, this date and the station id, compared
        /// case-insensitively, or the save is refused.
        /// </summary>
        [Required]
        [Display(Name = "Signature")]
        public string Signature { get; set; }
        
        [Required]
        [Display(Name = "Maximum amount")]
        public int MaxAmount { get; set; }
        [Required]
        [Display(Name = "Minimum amount")]
        public int MinAmount { get; set; }
        /// <summary>
        /// The refund limits are not on the form; on submit the page copies them from MinAmount and
        /// MaxAmount.
        /// </summary>
        public int MaxRefund { get; set;}
        public int MinRefund { get; set;}

        public string WelcomeMsg { get; set; }
        public string NoReceiptMsg { get; set; }
        public string WaitMsg { get; set; }
        public string WaitTicketMsg { get; set; }
    }
}
