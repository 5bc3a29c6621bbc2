/*
 * Exposes settings of the shared CharmConfigurationService configuration as properties. Each
 * setter writes only when the value differs, then saves the whole configuration and writes a trace
 * log. All instances read through the same static service, so a change made through one is seen by
 * every other. The command actions log the current value, masked for the API key and secret, and
 * optionally apply a new one. IsValid checks that the required settings are present.
 */
using Microsoft.SqlServer.Management.Common;
using NLog;
using Galtefen.Charm.Configuration;
using Galtefen.Charm.Configuration.Config;
using System;

namespace CharmInstallationManagerLib.SystemConfiguration
{

    public class SettingsManager
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Public and mutable; because _config reads through this field on each access, replacing
        /// it redirects every instance.
        /// </summary>
        public static CharmConfigurationService _configSvc = CharmConfigurationService.Shared;

        /// <summary>
        /// Evaluated on every access, so it always reflects the service's current Config object.
        /// </summary>
        private static CharmConfig _config => _configSvc.Config;


        public string ApiKey
        {
            get => _config.ApiKey;
            set
            {
                var original = ApiKey;
                // String comparison is ordinal, so setting the same value skips the save and the
                // log entirely.
                if (original != value)
                {
                    _config.ApiKey = value;
                    _configSvc.Save();
                    _logger.Trace("Updated ApiKey");
                }
            }
        }

        public string Secret
        {
            get => _config.CharmCloud.Secret;
            set
            {
                var original = Secret;
                if (original != value)
                {
                    _config.CharmCloud.Secret = value;
                    _configSvc.Save();
                    _logger.Trace("Updated Secret");
                }
            }
        }

        public Guid ComputerGuid
        {
            // A null stored GUID reads as Guid.Empty. Setting Guid.Empty while it is null
            // therefore finds no difference, and the stored value stays null.
            get => _config.ComputerGuid ?? Guid.Empty;
            set
            {
                var original = ComputerGuid;
                if (original != value)
                {
                    _config.ComputerGuid = value;
                    _configSvc.Save();
                    _logger.Trace($"Updated Computer Guid from {original} to {ComputerGuid}");
                }
            }
        }

        public string InstallType
        {
            // Anything other than Server, including an unset value, reads as "client".
            get => _config.InstallType == CharmConfig.CharmInstallTypes.Server ? "server" : "client";
            set
            {
                // Case-sensitive: "Server" or "CLIENT" throws before anything is changed or saved.
                if ((value != "client") && (value != "server"))
                {
                    throw new InvalidArgumentException("Allowable Install Types are client and server");
                }

                var original = InstallType;
                if (original != value)
                {
                    // The earlier check ensures one of the two cases always matches.
                    switch (value)
                    {
                        case "client":
                            _config.InstallType = CharmConfig.CharmInstallTypes.Client;
                            break;
                        case "server":
                            _config.InstallType = CharmConfig.CharmInstallTypes.Server;
                            break;
                    }
                    _configSvc.Save();
                    _logger.Trace($"Updated InstallType from {original} to {InstallType}");
                }
            }

        }

        public string ServerIpAddress
        {
            get => _config.ServerIpAddress;
            set
            {
                var original = ServerIpAddress;
                if (original != value)
                {
                    _config.ServerIpAddress = value;
                    _configSvc.Save();
                    _logger.Trace($"Updated Server IP Address from {original} to {ServerIpAddress}");
                }
            }
        }

        public string RelCouchURL => $"http://{ServerIpAddress}:5984/charm_rel_local";

        public bool IsServer()
        {
            return InstallType == "server";
        }


        #region Command Actions

        /// <summary>
        /// Updating with the current value saves nothing but still logs "Updated to".
        /// </summary>
        public void CmdApiKey(bool update, string newValue)
        {
            _logger.Info("Apikey is " + Masked(ApiKey));
            if (update)
            {
                ApiKey = newValue;
                _logger.Info("Updated to " + Masked(ApiKey));
            }

        }

        public void CmdInstallType(bool update, string newValue)
        {
            _logger.Info("Server is " + InstallType);
            if (update)
            {
                // May throw for a value other than "client" or "server", in which case the update
                // message is never logged.
                InstallType = newValue;
                _logger.Info("Updated to " + InstallType);
            }
        }

        public void CmdSecret(bool update, string newValue)
        {
            _logger.Info("Secret is " + Masked(Secret));
            if (update)
            {
                Secret = newValue;
                _logger.Info("Updated to " + Masked(Secret));
            }
        }

        /// <summary>
        /// A key or secret as the log shows it: no more than its last four characters, and none
        /// of one shorter than sixteen.
        /// </summary>
        static string Masked(string value)
        {
            // A 20-character value gives 16 asterisks plus its last 4 characters, and a
            // 10-character value gives 10 asterisks. A null value yields an empty string, because
            // the Substring result is null and concatenates as nothing.
            var shown = value?.Length >= 16 ? 4 : 0;
            return new string('*', (value?.Length ?? 0) - shown) + value?.Substring(value.Length - shown);
        }
        #endregion


        public bool IsValid()
        {
            // A blank or whitespace API key fails validation, with an error logged.
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                _logger.Error("Api Key is not set");
                return false;
            }

            if (String.IsNullOrWhiteSpace(InstallType))
            {
                _logger.Error("Installation Type Is Not Set");
                return false;
            }

            return true;
        }
    }

}
