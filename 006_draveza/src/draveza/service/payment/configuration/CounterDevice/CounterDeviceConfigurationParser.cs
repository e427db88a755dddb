/*
 * Loads the counter device settings through the shared parser base, then rewrites the four path
 * settings with ConfigurationHelper.ParsePath, giving each call the project information and
 * "payment"; other settings stay as loaded.
 */
using Microsoft.Extensions.Logging;
using draveza.toolkit.configuration;
using draveza.model;
using draveza.toolkit;

namespace draveza.service.payment.configuration.CounterDevice
{
    public class CounterDeviceConfigurationParser : ConfigurationParserBase<CounterDeviceConfig>, ICounterDeviceConfigurationParser
    {
        private readonly IProjectInformations _projectInformations;
        public CounterDeviceConfigurationParser(IProjectInformations projectInformations, ILogger<CounterDeviceConfigurationParser> logger) : base(logger)
        {
            _projectInformations = projectInformations;
        }

        public override bool Open(string configurationFile)
        {
            // The base open runs first so the path rewriting acts on what it loaded; its result is
            // returned unchanged, and the rewriting runs whether it succeeded or not.
            var res = base.Open(configurationFile);

            // Parse Config for new design use of $PATH$
            Configuration.ScriptPath = ConfigurationHelper.ParsePath(Configuration.ScriptPath, _projectInformations, "payment");
            Configuration.DockerScriptPath = ConfigurationHelper.ParsePath(Configuration.DockerScriptPath, _projectInformations, "payment");
            Configuration.QueuePath = ConfigurationHelper.ParsePath(Configuration.QueuePath, _projectInformations, "payment");
            Configuration.CounterFilePath = ConfigurationHelper.ParsePath(Configuration.CounterFilePath, _projectInformations, "payment");

            return res;
        }
    }
}
