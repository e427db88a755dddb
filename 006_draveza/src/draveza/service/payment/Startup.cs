/*
 * Sets up the payment service: ConfigureServices binds the three client host sections under Grpc
 * and then runs the registration chain from StartupExtensions, and Configure builds the request
 * pipeline. Routing is added before the endpoints, which expose the proto file as text at
 * /_proto/, a fixed hint at the root path, and the payment gRPC service.
 */
using JetBrains.Annotations;
using draveza.service.Extensions;
using draveza.service.payment.configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.IO;
using System.Reflection;

namespace draveza.service.payment
{
    public class Startup
    {
        private readonly IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The client factories registered in ConfigureClients read their host and port from
            // these bound options when each client is first resolved.
            services.Configure<ReceiptClientConfiguration>(_configuration.GetSection("Grpc:Receipt"));
            services.Configure<VelbetroClientConfiguration>(_configuration.GetSection("Grpc:Velbetro"));
            services.Configure<SuperIoClientConfiguration>(_configuration.GetSection("Grpc:SuperIo"));

            services.ConfigureClients()
                .ConfigureApp(_configuration)
                .ConfigureLogging(_configuration)
                .ConfigureGrpc()
                .AddHostedService<InitializeHostedService>();
        }

        public void Configure([NotNull]IApplicationBuilder app, [NotNull]IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseRouting();

            app.AddLifeCycleManager();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapGet("/_proto/", async ctx =>
                {
                    var assemblyPath = Assembly.GetExecutingAssembly().Location;
                    var assemblyDirectory = Path.GetDirectoryName(assemblyPath);
                    ctx.Response.ContentType = "text/plain";

                    // The file is looked up in draveza-protos beside the assembly, and
                    // FileMode.Open throws if it is missing.
                    await using var fs = new FileStream(Path.Combine(assemblyDirectory, "draveza-protos", "service-payment-proto.proto"),
                        FileMode.Open, FileAccess.Read);
                    using var sr = new StreamReader(fs);
                    while (!sr.EndOfStream)
                    {
                        var line = await sr.ReadLineAsync();
                        if (line != "/* >>" && line != "<< */")
                            await ctx.Response.WriteAsync(line + "\n");
                    }
                });

                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync(
                        "Communication with gRPC endpoints must be made through a gRPC client. " +
                        "To learn how to create a client, visit: https://go.microsoft.com/fwlink/?linkid=2086909");
                });

                // Maps PaymentApi as the gRPC service, and the exception interceptor from
                // ConfigureGrpc applies to its unary calls.
                endpoints.MapGrpcService<ApiEntries.Grpc.PaymentApi>();
            });
        }
    }
}
