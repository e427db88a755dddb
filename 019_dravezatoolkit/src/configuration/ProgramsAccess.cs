using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using draveza.model;
using draveza.model.configuration;
using draveza.model.configuration.Machines;
using draveza.toolkit;

namespace draveza.toolkit.configuration
{
    /// <summary>
    /// Picks the peak or off-peak programmes file from the current time. The file is read again on
    /// every call and nothing is cached.
    /// </summary>
    public class ProgramsAccess : IProgramsAccess
    {
        private IProjectInformations ProjectInformations { get; set; }

        private IPeakHours PeakHours { get; set; }

        public ProgramsAccess(IPeakHours peakHours, IProjectInformations projectInformations)
        {
            ProjectInformations = projectInformations;
            PeakHours = peakHours;
        }

        public string GetCurrentProgramsFile()
        {
            // Any result other than Peak uses the off-peak file.
            if (PeakHours.CheckPeakHourNow() == PeakHour.Peak)
            {
                return this.GetPeakHourFile();
            }

            return this.GetOffPeakHourFile();
        }

        public string GetPeakHourFile()
        {
            return this.ProjectInformations.GetConfigurationFile("programs-peak.json");
        }

        public string GetOffPeakHourFile()
        {
            return this.ProjectInformations.GetConfigurationFile("programs-offpeak.json");
        }

        /// <summary>
        /// Return contend of the program file sepecified or the current parameter.
        /// Current parameter is the peak or off peak programs file.
        /// </summary>
        /// <param name="programFile">Program file to get, optional</param>
        /// <returns>Contend of the programs configuration file.</returns>
        public async Task<ProgramsConfiguration> GetProgramsAsync(string programFile = "")
        {
            string fileToGet = programFile;
            
            // A null or empty argument means the file for the current hour.
            if (string.IsNullOrEmpty(fileToGet))
            {
                fileToGet = this.GetCurrentProgramsFile();
            }
            
            // A missing file or invalid JSON throws to the caller.
            return JsonSerializer.Deserialize<ProgramsConfiguration>(await File.ReadAllTextAsync(fileToGet));
        }

        /// <summary>
        /// Return the program with the given id from the current programs file.
        /// Current programs file is the peak or off peak programs file.
        /// </summary>
        /// <param name="programId">Id of the program.</param>
        /// <param name="machineType">Machine type of the program (ex: BigBills, SmallBills).</param>
        /// <param name="model">Machine model to filter the search, optional.</param>
        /// <returns>The program found, or null.</returns>
        public async Task<Program> GetProgramAsync(string programId, MachineType machineType, string model = null)
        {
            // Always uses the current-hour file, so the result can change between calls.
            ProgramsConfiguration programs = await GetProgramsAsync();
            // A null or empty model matches any model, and the first machine of that type wins.
            bool isModelNull = string.IsNullOrEmpty(model);
            
            // Returns null when no machine matches or it has no Programs. Ids are compared exactly
            // and case-sensitively.
            return programs.Machines.FirstOrDefault(m => m.Type == machineType && (isModelNull || m.Model.Equals(model)))
                ?.Programs?.FirstOrDefault(p => p.Id.Equals(programId));
        }
    }
}
