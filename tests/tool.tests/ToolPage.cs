using System;
using System.IO;
using System.Linq;
using AngleSharp.Dom;
using Bunit;
using draveza.service.client;
using draveza.service.payment.configuration;
using draveza.testing;
using draveza.tool.payment.configuration;
using draveza.tool.payment.Services;
using draveza.toolkit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tool.tests
{
    /// <summary>
    /// The tool's page as its Program joins it (same services), rendered by bUnit; the payment
    /// service runs out of process on a temporary copy of root/, beside the stand-in services. The tool reads payment.json
    /// from the service's root unless another root is given.
    /// </summary>
    public sealed class ToolPage : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        public ToolPage(string toolRoot = null)
        {
            Context.JSInterop.Mode = JSRuntimeMode.Loose;
            var services = Context.Services;
            services.AddLogging();
            services.AddRadzenComponents();
            services.AddSingleton<IProjectInformations>(new ProjectInformations(new PathProvider(toolRoot ?? Host.Root)));
            services.Configure<PaymentClientConfiguration>(c =>
            {
                c.Host = "127.0.0.1";
                c.Port = new Uri(PaymentServiceHost.GrpcAddress).Port;
            });
            services.AddScoped<IPaymentConfigurationParser, ConfigurationParser>();
            services.AddScoped<IPaymentClient, PaymentClient>();
            services.AddScoped<IBindedData, BindedData>();
        }

        public PaymentServiceHost Host { get; } = new PaymentServiceHost();
        /// <summary>The receipt stand-in: the test device is available only with a printer.</summary>
        public StandInProcess StandIn { get; } = new StandInProcess();
        public BunitContext Context { get; } = new BunitContext();
        public IBindedData Data => Context.Services.GetRequiredService<IBindedData>();

        public void StartService()
        {
            StandIn.Start();
            Host.Start();
        }

        public IRenderedComponent<draveza.tool.payment.Pages.Index> Render() => Context.Render<draveza.tool.payment.Pages.Index>();

        public IRenderedComponent<T> Render<T>() where T : IComponent => Context.Render<T>();

        /// <summary>A temporary tool root holding only configuration/services/payment/payment.json.</summary>
        public static string RootWithPaymentJson(string json)
        {
            var root = Path.Combine(Path.GetTempPath(), "draveza-tool-" + Guid.NewGuid().ToString("N"));
            var folder = Path.Combine(root, "configuration", "services", "payment");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "payment.json"), json);
            return root;
        }

        public static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
            cut.FindAll("button").Single(b => b.TextContent.Trim() == text);

        /// <summary>Clicks a button, found and clicked on the renderer's thread (no render in between).</summary>
        public static void Click<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
            cut.InvokeAsync(() => Button(cut, text).Click()).Wait();

        /// <summary>Types a value into the input with this placeholder.</summary>
        public static void Type<T>(IRenderedComponent<T> cut, string placeholder, string value) where T : IComponent =>
            cut.InvokeAsync(() => cut.Find($"input[placeholder='{placeholder}']").Change(value)).Wait();

        public static bool HasButton<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
            cut.FindAll("button").Any(b => b.TextContent.Trim() == text && !b.HasAttribute("disabled"));

        /// <summary>The value beside a label of the session panel ("Inserted Amount", ...).</summary>
        public static string Row<T>(IRenderedComponent<T> cut, string label) where T : IComponent =>
            cut.FindAll(".row").First(r => r.QuerySelector(".col-4")?.TextContent == label).QuerySelector(".col").TextContent.Trim();

        public void Dispose()
        {
            Context.Dispose();
            Host.Dispose();
            StandIn.Dispose();
        }
    }
}
