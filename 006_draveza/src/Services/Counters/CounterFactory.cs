/*
 * Builds the list of counter devices for the payment service. It opens the counter configuration
 * file once and passes that parser to every device it creates. The digital counter is always
 * created. On Windows a SuperIo device is added, and on other platforms a script-driven physical
 * counter. Devices are initialized one after another in that order; a failure in one is logged and
 * skipped, so the others are still returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using draveza.service.payment.configuration.CounterDevice;
using draveza.service.payment.Infrastructure.Logging;
using draveza.toolkit;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Services.Counters
{
    public class CounterFactory : ICounterFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<CounterFactory> _logger;

        public CounterFactory(IServiceProvider provider, ILogger<CounterFactory> logger)
        {
            _serviceProvider = provider ?? throw new ArgumentNullException(nameof(provider));
            _logger = logger;
        }

        public async Task<IList<ICounterDevice>> CreateCounterAsync()
        {
            var res = new List<ICounterDevice>();
            
            var toInit = new List<ICounterDevice>();

            // Create configuration parser
            var parser = _serviceProvider.GetRequiredService<ICounterDeviceConfigurationParser>();
            var projectInformations = _serviceProvider.GetRequiredService<IProjectInformations>();
            var configurationPath = projectInformations.GetServiceConfigurationFile("payment", "counterDeviceConfig.json");
            // The parser has to be opened before any device is built, because the SuperIo and
            // script constructors read its Configuration straight away.
            parser.Open(configurationPath);

            // Create digital counter because it is always used
            var digital = ActivatorUtilities.CreateInstance<DigitalCounter>(_serviceProvider, parser);
            toInit.Add(digital);

            // The platform check decides the second device, so exactly two devices are attempted
            // on any platform.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var superIo = ActivatorUtilities.CreateInstance<SuperIoCounterDevice>(_serviceProvider, parser);
                toInit.Add(superIo);
            }
            else
            {
                var physical = ActivatorUtilities.CreateInstance<PhysicalCounterByScript>(_serviceProvider, parser);
                toInit.Add(physical);
            }

            foreach (var d in toInit)
            {
                try
                {
                    // A device whose InitializeAsync returns false is still added; only a thrown
                    // exception keeps it out of the result.
                    await d.InitializeAsync();
                    
                    res.Add(d);
                }
                catch(Exception ex)
                {
                    // Cannot create a device
                    _logger.LogCounterInitFailed(Enum.GetName(d.CounterType), ex);
                }
            }

            return res;
        }
    }
}
