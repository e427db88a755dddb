using System;
using Draveza.Protos.CustomTypes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace draveza.service.Extensions
{
    /// <summary>
    /// Knows the service of this program by name and reads the status it publishes.
    /// </summary>
    public class LifeCycleManager
    {
        private readonly Func<EServiceStatus> _status;

        public LifeCycleManager(string serviceName, Func<EServiceStatus> status)
        {
            ServiceName = serviceName;
            _status = status;
        }

        public string ServiceName { get; }

        public EServiceStatus ServiceStatus => _status();
    }

    public static class LifeCycleManagerExtensions
    {
        /// <summary>
        /// Registers the life-cycle manager of the service TService, published as serviceName.
        /// </summary>
        public static IServiceCollection ConfigureLifeCycleManager<TService>(this IServiceCollection services, string serviceName)
        {
            return services.AddSingleton(provider => new LifeCycleManager(serviceName,
                () => (provider.GetRequiredService<TService>() as DravezaServiceCore)?.ServiceStatus ?? EServiceStatus.Unknown));
        }

        /// <summary>
        /// Logs the service status when the program has started and when it stops.
        /// </summary>
        public static IApplicationBuilder AddLifeCycleManager(this IApplicationBuilder app)
        {
            var manager = app.ApplicationServices.GetRequiredService<LifeCycleManager>();
            var logger = app.ApplicationServices.GetRequiredService<ILogger<LifeCycleManager>>();
            var lifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();

            lifetime.ApplicationStarted.Register(() => logger.LogInformation("{Service} started, status {Status}", manager.ServiceName, manager.ServiceStatus));
            lifetime.ApplicationStopping.Register(() => logger.LogInformation("{Service} stopping, status {Status}", manager.ServiceName, manager.ServiceStatus));

            return app;
        }
    }
}
