using System.IO;
using System.Text.Json;

using Elvotor.Util;

namespace payment_device_valina
{
  /// <summary>
  /// Container class for data in payment-device-valina.json
  /// </summary>
  internal class ValinaParam
  {
    private static readonly string ModuleName = "ValinaParam";

    /// <summary>
    /// Maps to the JSON key "global". A section missing from the file is left null.
    /// </summary>
    public ValinaGlobalParam @global { get; set; }
    public ValinaTerminalParam terminal { get; set; }

    /// <summary>
    /// Read existing param file into param table
    /// </summary>
    /// <param name="fileName">Full name of parameter file</param>
    public static ValinaParam LoadParam(string fileName)
    {
      // Throws if the file cannot be read or the JSON is malformed. Returns null when the file
      // holds a literal null.
      string jsonString = File.ReadAllText(fileName);

      var param = JsonSerializer.Deserialize<ValinaParam>(jsonString);

      return param;
    }
  }
}
