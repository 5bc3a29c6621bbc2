// Stand-in for the maker's Galtefen.CharmSysCloud.Client DTOs (not served here): only the members the
// code reads or sets.
using System;

namespace Galtefen.CharmSysCloud.Dto.StoreApi.VersionCheck
{
    public class VersionReportDto
    {
        public Guid MachineGid { get; set; }
        public string DisplayVersion { get; set; }
        public string DisplayName { get; set; }
        public string InstallLocation { get; set; }
        public bool Installed { get; set; }
        public string SelectedComponents { get; set; }
        public string SetupType { get; set; }
        public string MachineName { get; set; }
        public string UpdaterVersion { get; set; }
        public string SaltId { get; set; }
    }

    public class StoreVersionResultsDto
    {
        public bool Error { get; set; }
        public string Message { get; set; }
        public string Channel { get; set; }
        public string Version { get; set; }
        public string Ring { get; set; }
        public string Url { get; set; }
    }
}

namespace Galtefen.CharmSysCloud.Dto.StoreApi.License
{
    public class CharmLicenseDto
    {
        public string StoreIpAddress { get; set; }
        public string CharmReleaseChannelName { get; set; }
    }
}

namespace Galtefen.CharmSysCloud.Dto.WebApp.Account
{
    public class CharmBackupInfoModel
    {
        public string BackupMainId { get; set; }
        public string BackupMainSecret { get; set; }
        public string BackupMainPassword { get; set; }
        public string BackupMainUrl { get; set; }
    }
}

namespace Galtefen.CharmSysCloud.Client
{
    public class CloudResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
