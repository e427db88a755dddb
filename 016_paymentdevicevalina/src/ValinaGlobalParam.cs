using System.Text.Json.Serialization;

using draveza.toolkit;

using Elvotor.Util;

namespace payment_device_valina
{
  /// <summary>
  /// Section under the JSON key "global". Values missing from the file keep the constructor
  /// defaults.
  /// </summary>
  internal class ValinaGlobalParam
  {

    /// <summary>
    /// Level of verbosity of debug logs
    /// </summary>
    public LogFile.eLogLevel LogLevel { get; set; }

    /// <summary>
    /// Number of files to keep uncompressed
    /// </summary>
    public uint LogKeepDays { get; set; }

    /// <summary>
    /// Minimum amount in CENTS (default 0)
    /// </summary>
    public uint MinAmount { get; set; }
    
    /// <summary>
    /// Maximum amount in CENTS (default 0)
    /// </summary>
    public uint MaxAmount { get; set; }

    /// <summary>
    /// Folder to store module log files
    /// </summary>
    [JsonIgnore]
    public string LogFilePath { get; }

    /// <summary>
    /// Folder to store payment tickets
    /// </summary>
    [JsonIgnore]
    public string TicketPath { get; }

    public ValinaGlobalParam()
    {
      LogLevel = LogFile.eLogLevel.WARNING;
      LogKeepDays = 15;
      // Both folders always come from ProjectInformations, never from the file, since they are
      // JsonIgnore and get-only.
      LogFilePath = ProjectInformations.Instance.GetLogFolder();
      TicketPath = ProjectInformations.Instance.GetPaymentReceiptFolder();
    }
  }
}
