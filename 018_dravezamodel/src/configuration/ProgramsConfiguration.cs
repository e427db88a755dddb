/*
 * Top-level program configuration: a version string and the machine list, plus the FileVersion it
 * inherits.
 */
using System.Collections.Generic;
using draveza.model.configuration.Machines;

namespace draveza.model.configuration
{
    public class ProgramsConfiguration : DravezaConfigurationModelBase
    {
        public string Version { get; set; }
        public List<Machine> Machines { get; set; }
    }
}
