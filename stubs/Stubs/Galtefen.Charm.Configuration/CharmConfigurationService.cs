// Stand-in for the maker's Galtefen.Charm.Configuration package (not served here): the Charm config
// kept as a JSON file, at the path in CHARM_CONFIG or charmconfig.json in the current folder.
using System;
using System.IO;
using Galtefen.Charm.Configuration.Config;
using Newtonsoft.Json;

namespace Galtefen.Charm.Configuration
{
    public class CharmConfigurationService
    {
        public static CharmConfigurationService Shared { get; } = new CharmConfigurationService();

        public static string ConfigPath => Environment.GetEnvironmentVariable("CHARM_CONFIG") ?? "charmconfig.json";

        public CharmConfig Config { get; }

        CharmConfigurationService()
        {
            Config = File.Exists(ConfigPath)
                ? JsonConvert.DeserializeObject<CharmConfig>(File.ReadAllText(ConfigPath))
                : new CharmConfig();
        }

        public void Save()
        {
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Config, Formatting.Indented));
        }
    }
}
