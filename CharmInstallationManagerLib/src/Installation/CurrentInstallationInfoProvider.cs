/*
 * Assembles a CurrentInstallationInfo from the local settings, the registry, the Salt minion
 * config, the server's version endpoint and the available setup. GetCurrentInstallationInfo starts
 * the three asynchronous lookups before doing the synchronous registry read, and only then awaits
 * them. This lets the network and file work overlap. Missing pieces are left null or empty rather
 * than failing the whole result.
 */
using System.Threading.Tasks;
using CharmInstallationManagerLib.Installation.InstalledPackage;
using CharmInstallationManagerLib.Installation.Salt;
using CharmInstallationManagerLib.Installation.Server;
using CharmInstallationManagerLib.Installation.SetupInfoProvider;
using CharmInstallationManagerLib.SystemConfiguration;

namespace CharmInstallationManagerLib.Installation
{
    public class CurrentInstallationInfoProvider
    {

        /// <summary>
        /// A server reads index.json from its own shared folder; any other machine asks the server
        /// over HTTP.
        /// </summary>
        public async Task<CharmInstallationManagerLib.Installation.SetupInfoProvider.AvailableVersionInfo> GetAvailableVersionInfo()
        {
            if (new SettingsManager().IsServer())
            {
                return new LocalSetupInfoProvider().GetSetupInfo();
            }

            return await new CharmServerSetupInfoProvider().GetSetupInfo();
        }

        public async Task<CurrentInstallationInfo> GetCurrentInstallationInfo()
        {
            var ret = new CurrentInstallationInfo();

            var requiredInstallationType = new SettingsManager().InstallType;

            var saltInstallInfoTask = new SaltInstalltionProvider().GetInfo();
            var installInfo = new InstalledPackageInfoProvider().GetCurrentVersionInfo();
            var serverInfoTask = new ServerVersionProvider().GetInfo();
            var availableVersionTask = GetAvailableVersionInfo();

            // Lowercased so that ShouldUpgrade can compare it against server and client.
            ret.RequiredInstallationType = requiredInstallationType.ToLower();
            // The registry provider shown always returns an object. When the uninstall key is
            // absent, its Installed is false and the string fields are null.
            if (installInfo != null)
            {
                ret.Installed = installInfo.Installed;
                ret.InstalledVersion = installInfo.DisplayVersion;
                ret.InstalledType = installInfo.SetupType;
                ret.InstalledLocation = installInfo.InstallLocation;
            }
            else
            {
                ret.Installed = false;
            }

            var saltInfo = await saltInstallInfoTask;
            var serverInfo = await serverInfoTask;
            var availableVersion = await availableVersionTask;

            // ServerVersion stays null when the server lookup errored, because Version is set only
            // on success.
            if (serverInfo != null)
            {
                ret.ServerVersion = serverInfo.Version;
            }

            // Both setup providers return an object even on failure, with IsGoodToGo false and
            // Message holding the reason.
            ret.AvailableIsGoodToGo = availableVersion.IsGoodToGo;
            ret.AvailableIsLocal = availableVersion.IsLocal;
            ret.AvailableMessage = availableVersion.Message;
            ret.AvailableSetupExeLocation = availableVersion.SetupExeLocation;
            ret.AvailableVersion = availableVersion.Version;
            // SaltId is empty when the minion file is missing or has no id line.
            ret.SaltId = saltInfo?.SaltId;

            return ret;
        }
    }
}
