/*
 * Reads the product's installed state from its uninstall entry in HKLM. GetCurrentVersionInfo
 * treats the mere existence of the key as installed. It then copies the display name, version,
 * selected components, setup type and location from the key.
 */
using System;
using Microsoft.Win32;

namespace CharmInstallationManagerLib.Installation.InstalledPackage
{
    public class InstalledPackageInfoProvider
    {

        /// <summary>
        /// The uninstall key is named after the installer's app id plus the _is1 suffix that Inno
        /// Setup entries carry.
        /// </summary>
        private const string RegistryBase =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{FFD469DD-871F-4E45-B521-2D8C2CBC19AF}_is1";
        private readonly string _registryBase;

        public InstalledPackageInfoProvider()
        {
            _registryBase = RegistryBase;
        }

        public InstalledPackageVersionInfo GetCurrentVersionInfo()
        {
            var ret = new InstalledPackageVersionInfo() {Installed = false};

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryBase))
            {

                // MachineName is filled whether or not the key exists.
                ret.MachineName = Environment.MachineName;
                if (key != null)
                {
                    ret.Installed = true;
                    // A value read with as string comes back null when it is missing or not a
                    // string, while Installed stays true.
                    ret.DisplayName = key.GetValue("DisplayName") as string;
                    ret.DisplayVersion = key.GetValue("DisplayVersion") as string;
                    ret.SelectedComponents = key.GetValue("Inno Setup: Selected Components") as string;
                    ret.SetupType = key.GetValue("Inno Setup: Setup Type") as string;
                    ret.InstallLocation = key.GetValue("InstallLocation") as string;
                }

                return ret;
            }
        }
    }
}
