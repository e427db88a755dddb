/*
 * Relay driver configuration: serial device settings, then one entry per machine. Each entry gives
 * the busy board address and, for each program, its menu pulses, activation pin, pulse counts and
 * add-on pins. RelayParser wraps all of it in Data. Every pin is found by a board id and an
 * address.
 */
using System.Collections.Generic;

namespace draveza.model.configuration.hardware
{
    public class RelayParser : DravezaConfigurationModelBase
    {
        public RelayConfigurationData Data { get; set; }
    }

    public class RelayConfigurationData
    {
        public SettingsDataRelay Settings { get; set; }
        public List<MachineIo> Io { get; set; }
    }

    public class SettingsDataRelay
    {
        public string Device { get; set; }
        public int BaudRate { get; set; }
    }

    public class MachineIo
    {
        public string MachineId { get; set; }
        public BoardAddress Busy { get; set; }
        public List<ProgramPinOutData> ProgramPinOut { get; set; }
    }

    public class ProgramPinOutData
    {
        public string ProgramId { get; set; }
        public MenuData Menu { get; set; }
        public ActivationData Activation { get; set; }
        /// <summary>
        /// Each string key points to its own board address.
        /// </summary>
        public Dictionary<string, BoardAddress> AddOns { get; set; }
    }

    public class MenuData
    {
        public int BoardId { get; set; }
        public int Address { get; set; }
        public int Pulses { get; set; }
    }

    public class ActivationData
    {
        public BoardAddress PinOut { get; set; }
        /// <summary>
        /// String keys map to pulse counts for this activation.
        /// </summary>
        public Dictionary<string, int> Pulses { get; set; }
    }

    public class BoardAddress
    {
        public int BoardId { get; set; }
        public int Address { get; set; }
    }
}
