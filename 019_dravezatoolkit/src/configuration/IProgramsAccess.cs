/*
 * Locates the peak and off-peak program files, loads program configurations, and finds one program
 * by id, machine type and optional model.
 */
using System.Threading.Tasks;
using draveza.model;
using draveza.model.configuration;
using draveza.model.configuration.Machines;

namespace draveza.toolkit.configuration
{
    public interface IProgramsAccess
    {
        string GetCurrentProgramsFile();
        string GetPeakHourFile();
        string GetOffPeakHourFile();
        Task<ProgramsConfiguration> GetProgramsAsync(string programFile = "");
        Task<Program> GetProgramAsync(string programId, MachineType machineType, string model = null);
    }
}
