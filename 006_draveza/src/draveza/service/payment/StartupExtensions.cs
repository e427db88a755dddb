/*
 * Holds the registration steps that Startup chains: client factories, app services, gRPC options
 * and NLog logging. Each client factory reads Host and Port from its bound options, creates the
 * client and connects it, which happens when the singleton is first resolved rather than at
 * registration. ConfigureLogging resolves IPathProvider, so it relies on the registration added by
 * ConfigureApp. Program adds environment variables to configuration, so DRAVEZA_ROOT can come from
 * there.
 */
using draveza.service.client.receipt;
using draveza.service.client.superIo;
using draveza.service.Extensions;
using draveza.service.payment.configuration;
using draveza.service.payment.configuration.CounterDevice;
using draveza.service.payment.Infrastructure.Middlewares;
using Services;
using Services.Counters;
using draveza.service.client;
using draveza.services.client;
using draveza.toolkit;
using draveza.toolkit.configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using NLog;
using NLog.Conditions;
using NLog.Extensions.Logging;
using NLog.Filters;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace draveza.service.payment
{
    internal static class StartupExtensions
    {
        /// <summary>
        /// The receipt and Velbetro clients are built with new, while the two SuperIo clients go
        /// through ActivatorUtilities so their constructor arguments come from the container.
        /// ConfigureLifeCycleManager at the end of the chain is given IPaymentService and
        /// 'service-payment'.
        /// </summary>
        public static IServiceCollection ConfigureClients(this IServiceCollection services)
        {
            services
                .AddSingleton<IReceiptClient>(provider =>
                {
                    var receiptHost = provider.GetRequiredService<IOptions<ReceiptClientConfiguration>>().Value;
                    var client = new ReceiptClient();
                    client.Connect(receiptHost.Host, receiptHost.Port);

                    return client;
                })
                .AddSingleton<IVelbetroClient>(provider =>
                {
                    var velbetroHost = provider.GetRequiredService<IOptions<VelbetroClientConfiguration>>().Value;
                    var client = new VelbetroClient();
                    client.Connect(velbetroHost.Host, velbetroHost.Port);

                    return client;
                })
                .AddSingleton<ISuperIoPaymentClient>(provider =>
                {
                    var superIoHost = provider.GetRequiredService<IOptions<SuperIoClientConfiguration>>().Value;
                    var client = ActivatorUtilities.CreateInstance<SuperIoPaymentClient>(provider);
                    client.Connect(superIoHost.Host, superIoHost.Port);

                    return client;
                })
                 .AddSingleton<ISuperIoClient>(provider =>
                 {
                     // Both SuperIo clients read the same Grpc:SuperIo host and port, but each is
                     // a separate singleton that calls Connect itself.
                     var superIoHost = provider.GetRequiredService<IOptions<SuperIoClientConfiguration>>().Value;
                     var client = ActivatorUtilities.CreateInstance<SuperIoClient>(provider);
                     client.Connect(superIoHost.Host, superIoHost.Port);

                     return client;
                 })
                .ConfigureLifeCycleManager<IPaymentService>("service-payment");

            return services;
        }

        public static IServiceCollection ConfigureApp(this IServiceCollection services,
            IConfiguration configuration)
        {
            services.AddSingleton<IPathProvider>(_ =>
            {
                var defaultRoot =
                  Environment.OSVersion.Platform == PlatformID.Unix ? "/draveza" : "E:/draveza";

                // An empty or absent DRAVEZA_ROOT falls back to the platform default, for example
                // /draveza on Unix.
                var root = string.IsNullOrEmpty(configuration.GetSection("DRAVEZA_ROOT").Value) ? defaultRoot : configuration.GetSection("DRAVEZA_ROOT").Value;

                return new PathProvider(root);
            });
            // TryAdd keeps any IProjectInformations registered earlier.
            services.TryAddSingleton<IProjectInformations>(s => new ProjectInformations(s));

            services.AddSingleton<IPaymentConfigurationParser, ConfigurationParser>()
                .AddSingleton<ICounterDeviceConfigurationParser, CounterDeviceConfigurationParser>()
                .AddSingleton<ICounterFactory, CounterFactory>()
                .AddSingleton<IPaymentService, PaymentService>();
            return services;
        }

        public static IServiceCollection ConfigureGrpc(this IServiceCollection services)
        {
            services.AddGrpc(options =>
            {
                // 2 * 1024 * 1024 = 2,097,152 bytes; gRPC rejects larger incoming messages with
                // ResourceExhausted.
                options.MaxReceiveMessageSize = 2 * 1024 * 1024;
                // Added once here, the interceptor runs for every service mapped on this server.
                options.Interceptors.Add<ExceptionInterceptor>();
            });

            return services;
        }

        public static IServiceCollection ConfigureLogging(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddLogging(loggingBuilder =>
            {
                // configure Logging with NLog
                loggingBuilder.ClearProviders();
                // do not log these
                loggingBuilder.AddFilter("Grpc", Microsoft.Extensions.Logging.LogLevel.None);
                // Category names starting with Grpc are silenced entirely, and Microsoft ones pass
                // only from Warning up. RemoveLoggerFactoryFilter = false keeps these filters
                // active under NLog.
                loggingBuilder.AddFilter("Microsoft", Microsoft.Extensions.Logging.LogLevel.Warning);

                // Nlog options
                var nLogProps = new NLogProviderOptions
                {
                    RemoveLoggerFactoryFilter = false
                };

                loggingBuilder.AddNLog(nLogProps, provider =>
                {
                    // healthcheck removal blocker
                    var hcFilter = new ConditionBasedFilter
                    {
                        Condition = "contains('${message}', '/IsAlive')",
                        Action = FilterResult.Ignore
                    };

                    // Together with the filter above, this makes every rule ignore any event whose
                    // message contains /IsAlive or /IsAvailable.
                    var hcAvailableFilter = new ConditionBasedFilter
                    {
                        Condition = "contains('${message}', '/IsAvailable')",
                        Action = FilterResult.Ignore
                    };
                    // A missing key yields default(LogLevel), which is Trace; the value is then
                    // mapped to the NLog level used by the non-console rules.
                    var logLevel = configuration.GetValue<Microsoft.Extensions.Logging.LogLevel>("Logging:LogLevel:Default");
                    var networkLevel = draveza.toolkit.configuration.ConfigurationHelper.ConvertMicrosoftLogLevel(logLevel);
                    var dravezaRoot = provider.GetRequiredService<IPathProvider>().Root;

                    // NLog.config is read from the assembly folder, or from the working directory
                    // when no folder can be taken from the assembly location.
                    var logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
                    LogFactory logger = LogManager.LoadConfiguration(Path.Combine(logPath, "NLog.config"));
                    // This is set after loading; for example, root /draveza gives
                    // /draveza/static/logs.
                    logger.Configuration.Variables["logpath"] = $"{dravezaRoot}/static/logs";
                    foreach (var rule in logger.Configuration.LoggingRules)
                    {
                        rule.Filters.Add(hcAvailableFilter);
                        rule.Filters.Add(hcFilter);

                        // Only a rule's first target decides: if it is named exactly console
                        // (ordinal, case-sensitive), the rule keeps Warn to Fatal whatever the
                        // configured level.
                        if (rule.Targets.First().Name.Equals("console", System.StringComparison.Ordinal))
                        {
                            // overwrite log level restriction
                            rule.SetLoggingLevels(NLog.LogLevel.Warn, NLog.LogLevel.Fatal);
                        }
                        else
                        {
                            rule.SetLoggingLevels(networkLevel, NLog.LogLevel.Fatal);
                        }

                        // Events that no filter matches are logged, so the two filters only remove
                        // the health-check messages.
                        rule.FilterDefaultAction = FilterResult.Log;
                    }

                    return logger;
                });
            });

            return services;
        }
    }
}
