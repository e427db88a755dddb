/*
 * Builds and runs the web host for the payment service. Configuration sources are added in order,
 * and a later source overrides an earlier one: the required appsettings.json, the optional
 * environment file, an optional override file under the root folder, a Windows-only gRPC file, and
 * then environment variables, which win over all the others. Kestrel gets two listeners, and
 * Startup sets up the services and the request pipeline.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace draveza.service.payment
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((context, builder) =>
                {
                    builder.AddJsonFile("appsettings.json", false, true);
                    builder.AddJsonFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.json", true, true);

                    // DRAVEZA_ROOT from the environment wins; otherwise Unix uses /draveza, so the
                    // override file becomes
                    // /draveza/configuration/services/payment/paymentoverride.json.
                    var dravezaRoot = Environment.GetEnvironmentVariable("DRAVEZA_ROOT") ??
                                  (Environment.OSVersion.Platform == PlatformID.Unix ? "/draveza" : "E:/draveza");
                    var overridefile = Path.Combine(dravezaRoot, "configuration/services/payment/paymentoverride.json");
                    builder.AddJsonFile(overridefile, optional: true, reloadOnChange: false);

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        builder.AddJsonFile("grpc.windows.json", true, true);
                    }

                    builder.AddEnvironmentVariables();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.ConfigureKestrel(options =>
                    {
                        var port = 6000; //AspNetPort Linux port
                        var listIp = IPAddress.Any;
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            listIp = IPAddress.Loopback;
                            port = 6002; //AspnetPort Windows port
                        }

                        // These assignments run on every platform, so both listeners bind to
                        // loopback and the second port is always 6002.
                        listIp = IPAddress.Loopback;
                        port = 6002;

                        options.Listen(listIp, 5000, listenOptions => listenOptions.Protocols = HttpProtocols.Http1AndHttp2);
                        // This listener speaks only HTTP/2, which gRPC clients need; port 5000
                        // also accepts HTTP/1.1 for plain requests such as the text endpoints.
                        options.Listen(listIp, port, listenOptions => listenOptions.Protocols = HttpProtocols.Http2);
                    });

                    webBuilder.UseStartup<Startup>();
                });
    }
}
