/*
 * Resolves the installation's folders and files, from the root, data, app and static folders down
 * to per-service configuration, images and receipt folders. It also hands out global settings, OS
 * and network details, patch listings, and the launcher's lock and reboot objects.
 * ConfigurationHelper.ParsePath and PaymentConfiguration rely on it to turn relative names into
 * full paths.
 */
using System.Collections.Generic;
using draveza.toolkit.dravezaLauncher;
using draveza.toolkit.patch;
using draveza.model.configuration.global;

namespace draveza.toolkit {
    public interface IProjectInformations {
        string GetAppDependenciesFile();

        string GetAppScriptPath(string scriptName);

        string GetServiceImage(string serviceName, string imageName);

        string GetSlideShowFolder();

        /// <summary>
        /// With no argument, the localization file defaults to texts.xlsx.
        /// </summary>
        string GetLocalizationFile(string file = "texts.xlsx");

        string GetServiceConfigurationFile(string serviceName);

        string GetConfigurationFile(string fileName);

        string GetLogFolder();

        string GetRootFolder();

        string GetDataFolder();

        string GetAppFolder();

        string GetStaticFolder();
        string GetStatisticsFolder();

        /// <summary>
        /// This overload names a specific file instead of the service's default configuration file.
        /// </summary>
        string GetServiceConfigurationFile(string serviceName, string filename);
        
        string GetServiceConfigurationFolder(string serviceName);

        GlobalModel GetGlobalInformations();

        IApplicationLock GetApplicationLock();
        IApplicationReboot GetApplicationReboot();

        string GetMarketingDataFolder();

        string GetOsVersion();

        string GetLocalIpAddress();

        string GetApplicationReceiptFolder();
        string GetPaymentReceiptFolder();

        string GetPatchFolder();

        IEnumerable<PatchInfo> GetPatches();
        string GetServiceAppFolder(string serviceName);
        
        string GetToolsPath();

        string GetNLogConfigPath();
        
        string GetServiceStaticConfigurationFolder(string serviceName);
    }
}
