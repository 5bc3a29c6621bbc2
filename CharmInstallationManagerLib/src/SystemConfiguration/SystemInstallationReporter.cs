/*
 * Sends a report about this machine's installation to the cloud service. Report gathers the
 * installed version, location, type and salt id from the installation info provider and the
 * machine GUID from settings. It then builds an updater-version string from this assembly's
 * version plus a .NET Framework label read from the registry. Every exception is caught and
 * logged, so callers never see a failure.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Installation;
using Microsoft.Win32;
using NLog;
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Dto.StoreApi.VersionCheck;
using CharmConfigProvider = Galtefen.CharmSysCloud.Client.ClientConfig.CharmConfigProvider;

namespace CharmInstallationManagerLib.SystemConfiguration
{
    public class SystemInstallationReporter
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Any exception from creating the client, looking up installation info, reading settings,
        /// reading the registry or uploading is caught below and only logged.
        /// </summary>
        public static async Task Report()
        {
            _logger.Debug("Reporting...");
            try
            {
                var client = new CharmSysCloudClient(new CharmConfigProvider());
                var info = await new CurrentInstallationInfoProvider().GetCurrentInstallationInfo();
                var guid = new SettingsManager().ComputerGuid;
                await client.ReportVersion(new VersionReportDto
                {
                    MachineGid = guid,
                    DisplayVersion = info.InstalledVersion,
                    DisplayName = "",
                    InstallLocation = info.InstalledLocation,
                    Installed = info.Installed,
                    SelectedComponents = info.InstalledVersion,
                    SetupType = info.InstalledType,
                    MachineName = Environment.MachineName,
                    UpdaterVersion = System.Reflection.Assembly.GetAssembly(typeof(SystemInstallationReporter)).GetName().Version +":" + Get45PlusFromRegistry(),
                    SaltId = info.SaltId
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error reporting "+e.Message);
            }
        }

        private static string Get45PlusFromRegistry()
        {
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
            // Opens the 32-bit registry view explicitly, so the same key is read whatever the
            // process bitness. The using block disposes the subkey.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subkey))
            {
                // A missing key or missing Release value returns the dashes placeholder instead of
                // throwing. The int cast throws if Release is not an integer, which Report then
                // logs.
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    return CheckFor45PlusVersion((int)ndpKey.GetValue("Release"));
                }
                else
                {
                    return "-------";
                }
            }

            // Checking the version using >= enables forward compatibility.
            string CheckFor45PlusVersion(int releaseKey)
            {
                if (releaseKey >= 528040)
                    return "Y:4.8.0+";
                if (releaseKey >= 461814)
                    return "Y:4.7.2";
                if (releaseKey >= 461808)
                    return "Y:4.7.2";
                if (releaseKey >= 461308)
                    return "N:4.7.1";
                if (releaseKey >= 460798)
                    return "N:4.7";
                if (releaseKey >= 394802)
                    return "N:4.6.2";
                if (releaseKey >= 394254)
                    return "N:4.6.1";
                if (releaseKey >= 393295)
                    return "N:4.6";
                if (releaseKey >= 379893)
                    return "N:4.5.2";
                if (releaseKey >= 378675)
                    return "N:4.5.1";
                if (releaseKey >= 378389)
                    return "N:4.5.0";
                // This code should never execute. A non-null release key should mean
                // that 4.5 or later is installed.
                return "0.0";
            }
        }
    }
}
