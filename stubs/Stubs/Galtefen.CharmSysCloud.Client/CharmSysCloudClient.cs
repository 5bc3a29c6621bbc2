// Stand-in for the maker's Charm cloud client and service (a sign-in, licence and provisioning service
// that can't be had here): the cloud's side is kept in-process in a JSON file, at the path in
// CHARM_CLOUD or charmcloud.json in the current folder. The licence server always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galtefen.CharmSysCloud.Client.ClientConfig;
using Galtefen.CharmSysCloud.Dto.StoreApi.License;
using Galtefen.CharmSysCloud.Dto.StoreApi.VersionCheck;
using Galtefen.CharmSysCloud.Dto.WebApp.Account;
using Newtonsoft.Json;

namespace Galtefen.CharmSysCloud.Client
{
    public class CharmSysCloudClient
    {
        readonly CharmConfigProvider _provider;

        public CharmSysCloudClient(CharmConfigProvider provider)
        {
            _provider = provider;
        }

        string ComputerKey => _provider.Config.ComputerGuid?.ToString() ?? "";

        public Task<CloudResultDto> CheckRegistration()
        {
            var state = CloudState.Load();
            string message;
            if (!state.Computers.TryGetValue(ComputerKey, out var computer))
            {
                message = "False - this computer is not registered";
            }
            else
            {
                message = computer.Secret == _provider.Config.CharmCloud.Secret ? "True" : "False - the secret does not match";
            }
            return Task.FromResult(new CloudResultDto { Success = message == "True", Message = message });
        }

        public Task<CloudResultDto> UnRegisterComputer()
        {
            var state = CloudState.Load();
            state.Authenticate(ComputerKey, _provider.Config.CharmCloud.Secret);
            state.Computers.Remove(ComputerKey);
            state.Save();
            return Task.FromResult(new CloudResultDto { Success = true, Message = "Computer unregistered" });
        }

        /// <summary>
        /// The licence server is not rebuilt here: it refuses every request.
        /// </summary>
        public Task<CharmLicenseDto> GetLicenseAsync()
        {
            return Task.FromResult<CharmLicenseDto>(null);
        }

        public Task RegisterServerAsync(string ipAddress)
        {
            var state = CloudState.Load();
            state.StoreIpAddresses[_provider.Config.ApiKey ?? ""] = ipAddress;
            state.Save();
            return Task.CompletedTask;
        }

        public Task<StoreVersionResultsDto> LatestVersionCheck()
        {
            var latest = CloudState.Load().LatestVersion;
            return Task.FromResult(latest ?? new StoreVersionResultsDto { Error = true, Message = "No version is published" });
        }

        public Task ReportVersion(VersionReportDto report)
        {
            var state = CloudState.Load();
            state.VersionReports[report.MachineGid.ToString()] = report;
            state.Save();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Backup credentials are issued once for a store; later calls hand out the same ones.
        /// </summary>
        public Task<CharmBackupInfoModel> GetCharmBackupInfo()
        {
            var state = CloudState.Load();
            var apiKey = _provider.Config.ApiKey ?? "";
            if (!state.Backups.TryGetValue(apiKey, out var info))
            {
                var id = CloudState.NewSecret();
                info = new CharmBackupInfoModel
                {
                    BackupMainId = id,
                    BackupMainSecret = CloudState.NewSecret(),
                    BackupMainPassword = CloudState.NewSecret(),
                    BackupMainUrl = Path.Combine(state.BackupStorageFolder, id)
                };
                state.Backups[apiKey] = info;
                state.Save();
            }
            return Task.FromResult(info);
        }
    }

    public class RegistrationHelper
    {
        readonly CharmConfigProvider _provider = new CharmConfigProvider();

        public Task<bool> Register(string computerId)
        {
            var config = _provider.Config;
            var state = CloudState.Load();
            var computer = new CloudComputer { ApiKey = config.ApiKey, ComputerId = computerId, Secret = CloudState.NewSecret() };
            state.Computers[config.ComputerGuid?.ToString() ?? ""] = computer;
            state.Save();
            config.CharmCloud.Secret = computer.Secret;
            _provider.Save();
            return Task.FromResult(true);
        }

        public Task<bool> ChangeSecret()
        {
            var config = _provider.Config;
            var state = CloudState.Load();
            var computer = state.Authenticate(config.ComputerGuid?.ToString() ?? "", config.CharmCloud.Secret);
            computer.Secret = CloudState.NewSecret();
            state.Save();
            config.CharmCloud.Secret = computer.Secret;
            _provider.Save();
            return Task.FromResult(true);
        }
    }

    public class CloudComputer
    {
        public string ApiKey { get; set; }
        public string ComputerId { get; set; }
        public string Secret { get; set; }
    }

    class CloudState
    {
        public static string CloudPath => Environment.GetEnvironmentVariable("CHARM_CLOUD") ?? "charmcloud.json";

        public Dictionary<string, CloudComputer> Computers { get; set; } = new Dictionary<string, CloudComputer>();
        public Dictionary<string, string> StoreIpAddresses { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, VersionReportDto> VersionReports { get; set; } = new Dictionary<string, VersionReportDto>();
        public Dictionary<string, CharmBackupInfoModel> Backups { get; set; } = new Dictionary<string, CharmBackupInfoModel>();
        public StoreVersionResultsDto LatestVersion { get; set; }
        public string BackupStorageFolder { get; set; }

        public static CloudState Load()
        {
            var state = File.Exists(CloudPath)
                ? JsonConvert.DeserializeObject<CloudState>(File.ReadAllText(CloudPath))
                : new CloudState();
            state.BackupStorageFolder = state.BackupStorageFolder ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CloudPath)), "backupstorage");
            return state;
        }

        public void Save()
        {
            File.WriteAllText(CloudPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public CloudComputer Authenticate(string computerKey, string secret)
        {
            if (!Computers.TryGetValue(computerKey, out var computer))
            {
                throw new InvalidOperationException("This computer is not registered");
            }
            if (computer.Secret != secret)
            {
                throw new UnauthorizedAccessException("The secret does not match the registration");
            }
            return computer;
        }

        public static string NewSecret()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
