/*
 * Maps names to paths inside one installation. Most getters only join fixed folder names onto a
 * folder from the IPathProvider and touch nothing on disk; GetGlobalInformations and GetPatches
 * read the disk, and GetLocalIpAddress queries the network interfaces. The static Instance is
 * shared by every caller in the process. Building through the container replaces it, while the
 * IPathProvider constructor leaves it alone. A reference taken from Instance before the container
 * builds one stays rooted at the default root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using draveza.model.configuration.global;
using draveza.toolkit.dravezaLauncher;
using draveza.toolkit.patch;
using Microsoft.Extensions.DependencyInjection;

namespace draveza.toolkit
{
    /// <summary>
    /// Folders and files of the installation under the root of an IPathProvider:
    /// {root}/configuration/services/&lt;service&gt;/, {root}/data, {root}/static/logs, {root}/app and {root}/tools.
    /// The service builds it from its container; Instance serves the plug-ins, from the same root.
    /// </summary>
    public class ProjectInformations : IProjectInformations
    {
        private static IProjectInformations _instance;
        private readonly IPathProvider _paths;

        /// <summary>
        /// The last one the service built, else one rooted at DRAVEZA_ROOT (default /draveza, or E:/draveza on Windows).
        /// </summary>
        public static IProjectInformations Instance => _instance ??= new ProjectInformations(new PathProvider(DefaultRoot()));

        /// <summary>
        /// Sets Instance to this object, so plug-ins that read Instance afterwards see the
        /// container's root.
        /// </summary>
        public ProjectInformations(IServiceProvider serviceProvider) : this(serviceProvider.GetRequiredService<IPathProvider>())
        {
            _instance = this;
        }

        public ProjectInformations(IPathProvider paths)
        {
            _paths = paths;
        }

        /// <summary>
        /// An empty DRAVEZA_ROOT counts as unset. Any platform reported as Unix gets /draveza;
        /// every other one gets E:/draveza.
        /// </summary>
        private static string DefaultRoot()
        {
            var root = Environment.GetEnvironmentVariable("DRAVEZA_ROOT");
            if (!string.IsNullOrEmpty(root))
            {
                return root;
            }

            return Environment.OSVersion.Platform == PlatformID.Unix ? "/draveza" : "E:/draveza";
        }

        public string GetRootFolder() => _paths.Root;
        public string GetAppFolder() => _paths.DravezaApp;
        public string GetDataFolder() => _paths.DravezaData;
        public string GetStaticFolder() => _paths.DravezaStatic;
        public string GetToolsPath() => _paths.DravezaTools;
        public string GetLogFolder() => Path.Combine(_paths.DravezaStatic, "logs");
        public string GetConfigurationFile(string fileName) => Path.Combine(_paths.DravezaConfiguration, fileName);
        public string GetNLogConfigPath() => GetConfigurationFile("NLog.config");
        public string GetLocalizationFile(string file = "texts.xlsx") => GetConfigurationFile(file);
        public string GetServiceConfigurationFolder(string serviceName) => Path.Combine(_paths.DravezaConfiguration, "services", serviceName);
        /// <summary>
        /// With no file name, the file is named after the service inside its own folder:
        /// GetServiceConfigurationFile("payment") gives
        /// {configuration}/services/payment/payment.json.
        /// </summary>
        public string GetServiceConfigurationFile(string serviceName) => GetServiceConfigurationFile(serviceName, serviceName + ".json");
        public string GetServiceConfigurationFile(string serviceName, string filename) => Path.Combine(GetServiceConfigurationFolder(serviceName), filename);
        public string GetServiceAppFolder(string serviceName) => Path.Combine(_paths.DravezaApp, "services", serviceName);
        /// <summary>
        /// Kept apart from the configuration root: this folder sits under static, as
        /// {static}/configuration/services/&lt;service&gt;.
        /// </summary>
        public string GetServiceStaticConfigurationFolder(string serviceName) => Path.Combine(_paths.DravezaStatic, "configuration", "services", serviceName);
        public string GetServiceImage(string serviceName, string imageName) => Path.Combine(_paths.DravezaStatic, "services", serviceName, "images", imageName);
        public string GetAppDependenciesFile() => Path.Combine(_paths.DravezaApp, "dependencies.json");
        public string GetAppScriptPath(string scriptName) => Path.Combine(_paths.DravezaApp, "scripts", scriptName);
        public string GetSlideShowFolder() => Path.Combine(_paths.DravezaStatic, "slideshow");
        public string GetMarketingDataFolder() => Path.Combine(_paths.DravezaStatic, "marketing");
        public string GetStatisticsFolder() => Path.Combine(_paths.DravezaData, "statistics");
        public string GetApplicationReceiptFolder() => Path.Combine(_paths.DravezaData, "receipts", "application");
        public string GetPaymentReceiptFolder() => Path.Combine(_paths.DravezaData, "receipts", "payment");
        public string GetPatchFolder() => Path.Combine(_paths.DravezaData, "patches");
        public string GetOsVersion() => RuntimeInformation.OSDescription;

        /// <summary>
        /// Null when global.json is absent. A file that exists but is not valid JSON makes the
        /// deserializer throw, and a file holding only null also returns null.
        /// </summary>
        public GlobalModel GetGlobalInformations()
        {
            var file = GetConfigurationFile("global.json");
            return File.Exists(file) ? JsonSerializer.Deserialize<GlobalModel>(File.ReadAllText(file)) : null;
        }

        public IApplicationLock GetApplicationLock() => null;

        /// <summary>
        /// A new ApplicationReboot is built on every call and handed the data folder.
        /// </summary>
        public IApplicationReboot GetApplicationReboot() => new ApplicationReboot(_paths.DravezaData);

        /// <summary>
        /// Interfaces are taken in the order the system lists them. The first IPv4 unicast address
        /// among those that are up and not loopback wins, IPv6 addresses are skipped, and null
        /// comes back when none exists.
        /// </summary>
        public string GetLocalIpAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }

        /// <summary>
        /// Each subfolder of {data}/patches is one patch, named after the folder. Loose files there
        /// are ignored, and a missing folder gives an empty sequence rather than an exception.
        /// </summary>
        public IEnumerable<PatchInfo> GetPatches()
        {
            var folder = GetPatchFolder();
            return Directory.Exists(folder)
                ? Directory.GetDirectories(folder).Select(d => new PatchInfo { Name = Path.GetFileName(d), Path = d })
                : Enumerable.Empty<PatchInfo>();
        }
    }
}
