// Stand-in for the maker's Galtefen.Charm.Configuration package: only the members the code reads.
using System;

namespace Galtefen.Charm.Configuration.Config
{
    public class CharmConfig
    {
        public enum CharmInstallTypes
        {
            Client,
            Server
        }

        public string ApiKey { get; set; }
        public Guid? ComputerGuid { get; set; }
        public string ComputerId { get; set; }
        public CharmInstallTypes InstallType { get; set; }
        public string ServerIpAddress { get; set; }
        public CharmCloudConfig CharmCloud { get; set; } = new CharmCloudConfig();
        public CharmConnectionConfig Connection { get; set; } = new CharmConnectionConfig();
        public CharmBackupConfig CharmBackup { get; set; } = new CharmBackupConfig();
    }

    public class CharmCloudConfig
    {
        public string Secret { get; set; }
    }

    public class CharmConnectionConfig
    {
        public enum DatabaseServerTypes
        {
            ApiServer,
            MsSql2008R2
        }

        public string DatabaseLocation { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseUser { get; set; }
        public string DatabasePassword { get; set; }
        public DatabaseServerTypes DatabaseServerType { get; set; }
    }

    public class CharmBackupConfig
    {
        public string MainId { get; set; }
        public string MainSecret { get; set; }
        public string MainPassword { get; set; }
        public string MainUrl { get; set; }
    }
}
