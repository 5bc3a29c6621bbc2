/*
 * Copies Charm settings from the registry into SettingsManager and then writes a timestamp to the
 * Transfered registry value, so later calls return at once. Each value is copied only when usable:
 * a non-blank string, an install type of client or server, or a GUID that parses.
 */
using System;
using CharmInstallationManagerLib.Helpers;
using NLog;

namespace CharmInstallationManagerLib.SystemConfiguration
{
    /// <summary>
    /// Moves the settings that older versions kept in the registry into the config, once.
    /// </summary>
    public static class ConfigMigrator
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public static void Migrate()
        {
            // Any non-empty marker counts as done, whatever it holds.
            if (!string.IsNullOrEmpty(RegistryHelper.GetCharmValue(RegistryHelper.CharmNode_Transfered)))
            {
                return;
            }

            var apiKey = RegistryHelper.GetCharmValue(RegistryHelper.CharmNode_ApiKey);
            var secret = RegistryHelper.GetCharmValue(RegistryHelper.CharmNode_Secret);
            var installType = RegistryHelper.GetCharmValue(RegistryHelper.CharmNode_InstallType)?.ToLower();
            var serverIpAddress = RegistryHelper.GetCharmValue(RegistryHelper.CharmNode_ServerIpAddress);
            var computerGuid = RegistryHelper.GetCharmValue(RegistryHelper.CharmNode_ComputerGuid);
            // Null values join as empty strings, so all-missing values return here without writing
            // the marker, and the registry is read again on the next call.
            if (string.IsNullOrWhiteSpace(apiKey + secret + installType + serverIpAddress + computerGuid))
            {
                return;
            }

            _logger.Info("Moving settings from the registry to the config");
            var sm = new SettingsManager();
            if (!string.IsNullOrWhiteSpace(apiKey)) { sm.ApiKey = apiKey; }
            if (!string.IsNullOrWhiteSpace(secret)) { sm.Secret = secret; }
            // The value is lower-cased first, so "Server" is kept as "server", while any other
            // word is dropped.
            if (installType == "client" || installType == "server") { sm.InstallType = installType; }
            if (!string.IsNullOrWhiteSpace(serverIpAddress)) { sm.ServerIpAddress = serverIpAddress; }
            if (Guid.TryParse(computerGuid, out var guid)) { sm.ComputerGuid = guid; }

            // The marker is written last, so an exception while setting values leaves it unset and
            // the next call retries the whole move.
            RegistryHelper.SetCharmValue(RegistryHelper.CharmNode_Transfered, DateTime.Now.ToString("o"));
        }
    }
}
