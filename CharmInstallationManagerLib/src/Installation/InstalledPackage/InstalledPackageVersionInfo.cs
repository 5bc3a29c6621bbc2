/*
 * Values read from the uninstall registry entry. Installed is true when the key exists, and each
 * string field is null for any value the key lacks.
 */
namespace CharmInstallationManagerLib.Installation.InstalledPackage
{
    public class InstalledPackageVersionInfo
    {
        public bool Installed { get; set; }

        public string DisplayName { get; set; }

        public string DisplayVersion { get; set; }

        public string SelectedComponents { get; set; }

        public string SetupType { get; set; }

        public string InstallLocation { get; set; }
        public string MachineName { get; set; }
    }
}
