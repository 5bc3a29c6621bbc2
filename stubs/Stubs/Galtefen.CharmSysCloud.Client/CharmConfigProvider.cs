// Stand-in for the maker's cloud client (not served here): hands the client this computer's config.
using Galtefen.Charm.Configuration;
using Galtefen.Charm.Configuration.Config;

namespace Galtefen.CharmSysCloud.Client.ClientConfig
{
    public class CharmConfigProvider
    {
        public CharmConfig Config => CharmConfigurationService.Shared.Config;

        public void Save()
        {
            CharmConfigurationService.Shared.Save();
        }
    }
}
