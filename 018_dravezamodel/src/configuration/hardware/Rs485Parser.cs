/*
 * RS-485 driver configuration: port, timeout, retry and detection settings, the machines on the
 * bus, and washer and dryer command lists. Each command pairs a request with its expected answer
 * under an id. Each machine entry has an address, a type, a program count, and whether time is
 * added in pulse or coin mode, with time and increment values.
 */
using System.Collections.Generic;

namespace draveza.model.configuration.hardware
{
    public class Rs485Parser : DravezaConfigurationModelBase
    {
        public SettingsData Settings { get; set; }
        public List<MachineData> Machines { get; set; }
        public List<CommandData> WasherCommands { get; set; }
        public List<CommandData> DryerCommands { get; set; }
        public string LogLevel { get; set; }
    }

    public class MachineData
    {
        public string MachineId { get; set; }
        public string MachineAddress { get; set; }
        public MachineType MachineType { get; set; }
        public int NbPrograms { get; set; }
        public TimeIncrementType IncrementType { get; set; }
        /// <summary>
        /// Starts as an IncrementsData of zeros, so input with no Increments entry leaves zeros
        /// rather than null.
        /// </summary>
        public IncrementsData Increments { get; set; } = new IncrementsData();
    }

    public class IncrementsData
    {
        public int Time { get; set; }
        public int Increment { get; set; }
    }
    public class SettingsData
    {
        public string PortName { get; set; }
        public string PortNumber { get; set; }
        public int BaudRate { get; set; }
        /// <summary>
        /// Set alongside UseHardwareDetection and the two timeouts.
        /// </summary>
        public bool UseFakeHardware { get; set; }
        public int ResponseTimeoutMs { get; set; }
        public int DetectionTimeoutMs { get; set; }
        public bool UseHardwareDetection { get; set; }
        public int NbRetry { get; set; }
    }

    public class CommandData
    {
        public string Id { get; set; }
        public string Request { get; set; }
        public string Answer { get; set; }
    }
}
