/*
 * Reads and writes string values under the CharmRegistryBase key of HKEY_LOCAL_MACHINE, and names
 * the values kept there.
 */
using Microsoft.Win32;

namespace CharmInstallationManagerLib.Helpers
{
    // SOFTWARE\Synevo\Charm
    public class RegistryHelper
    {

        private const string CharmRegistryBase = @"SOFTWARE\Synevo\Charm";

        /// <summary>
        /// Returns null when the key or the value is missing, or when the value is not a string.
        /// </summary>
        public static string GetCharmValue(string name)
        {
            // The key is opened read-only, so reading needs no write access to HKLM.
            using (var regValue = Registry.LocalMachine.OpenSubKey(CharmRegistryBase, false))
            {
                var value = regValue?.GetValue(name, null) as string;

                return value;
            }
        }

        public static void SetCharmValue(string name, string value)
        {
            // Opens the key for writing and creates it if it does not exist yet. SetValue then
            // stores the string, replacing any earlier value of that name.
            using (var regValue = Registry.LocalMachine.OpenSubKey(CharmRegistryBase, true) ?? Registry.LocalMachine.CreateSubKey(CharmRegistryBase))
            {
                regValue.SetValue(name, value);
            }
        }

        // Specific Registry Keys

        public const string CharmNode_ApiKey = "apikey";
        public const string CharmNode_Secret = "secret";
        public const string CharmNode_InstallType = "installtype";
        public const string CharmNode_ServerIpAddress = "serveripaddress";
        public const string CharmNode_ComputerGuid = "computerguid";
        public const string CharmNode_BackupPassphrase = "backuppassphrase";
        public const string CharmNode_BackupFolders = "backupfolders";
        public const string CharmNode_Transfered = "transferred";

    }
}
