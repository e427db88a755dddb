/*
 * Hardware configuration: a plugin pattern, a log level, and machines keyed by string, each entry
 * giving its driver type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace draveza.model.configuration.hardware
{
    public class MachineHardware : DravezaConfigurationModelBase
    {
        public string PluginPattern { get; set; }
        public string LogLevel { get; set; }

        public IDictionary<string, MachineInfo> Machines { get; set; }
    }
    public class MachineInfo
    {
        /// <summary>
        /// This Newtonsoft converter reads and writes DriverType as a name under Newtonsoft.Json,
        /// and the enum's own attribute does the same under System.Text.Json.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DriverType DriverType { get; set; }
    }
}
