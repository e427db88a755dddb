/*
 * Snapshot of one machine's hardware state: its id, address, driver and machine kind, status,
 * door, error numbers and counter, selected program, estimated rest time, and raw status values.
 */
using System.Collections.Generic;

namespace draveza.model
{
    public class HardwareInfo
    {
        public string MachineId { get; set; }
        public string Address { get; set; }
        public DriverType DriverType { get; set; }
        public MachineType MachineType { get; set; }
        public HardwareStatus Status { get; set; }
        /// <summary>
        /// Starts as Unknown (-1), so a door that was never read is not taken as Open, which is 0.
        /// </summary>
        public DoorState DoorState { get; set; } = DoorState.Unknown;
        public int ErrorNumberLow { get; set; }
        public int ErrorNumberHigh { get; set; }
        public int ErrorCounter { get; set; }
        public int SelectedProgramNumber { get; set; }
        public int EstimatedRestTime { get; set; }
        public int RawStatus { get; set; }
        public Dictionary<string, int> RawInfo { get; set; }
    }
}
