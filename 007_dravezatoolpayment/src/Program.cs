using System;
using draveza.service.client;
using draveza.service.payment.configuration;
using draveza.tool.payment.configuration;
using draveza.tool.payment.Services;
using draveza.toolkit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Radzen;

namespace draveza.tool.payment
{
    /// <summary>
    /// Hosts the payment tool page. The service address is Grpc:Payment in appsettings.json, the
    /// payment configuration is read under DRAVEZA_ROOT (environment or appsettings, default /draveza).
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Serves wwwroot and Radzen's _content from the build output as well, in any environment.
            builder.WebHost.UseStaticWebAssets();
            builder.Services.AddRazorComponents().AddInteractiveServerComponents();
            builder.Services.AddRadzenComponents();

            var root = builder.Configuration["DRAVEZA_ROOT"];
            if (string.IsNullOrEmpty(root))
            {
                root = Environment.OSVersion.Platform == PlatformID.Unix ? "/draveza" : "E:/draveza";
            }
            builder.Services.AddSingleton<IProjectInformations>(new ProjectInformations(new PathProvider(root)));
            builder.Services.Configure<PaymentClientConfiguration>(builder.Configuration.GetSection("Grpc:Payment"));
            builder.Services.AddScoped<IPaymentConfigurationParser, ConfigurationParser>();
            builder.Services.AddScoped<IPaymentClient, PaymentClient>();
            builder.Services.AddScoped<IBindedData, BindedData>();

            var app = builder.Build();
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
            app.Run();
        }
    }
}
