/*
 * A snapshot of what is installed, which type is required and which setup is available, with
 * ShouldUpgrade deciding from these whether to install. InstalledType holds setup type names
 * (tserver, tclient), while RequiredInstallationType holds lowercase names (server, client). So
 * the type checks compare across both sets of names.
 */
using CharmInstallationManagerLib.Installation.SetupInfoProvider;

namespace CharmInstallationManagerLib.Installation
{
    public class CurrentInstallationInfo
    {

        public bool Installed { get; set; }
        public string InstalledVersion { get; set; }
        public string InstalledType { get; set; }
        public string InstalledLocation { get; set; }
        public string SaltId { get; set; }
        public string RequiredInstallationType { get; set; }
        public string ServerVersion { get; set; }
        public string AvailableSetupExeLocation { get; set; }
        public string AvailableVersion { get; set; }
        public bool AvailableIsLocal { get; set; }
        public string AvailableMessage { get; set; }
        public bool AvailableIsGoodToGo { get; set; }

        public bool ShouldUpgrade
        {
            get
            {
                /*
                 * We don't have it installed, so let's go!
                 * 
                 */
                if (!Installed && AvailableIsGoodToGo)
                {
                    return true;
                }

                // A server install whose required type is anything other than server, such as
                // client, is reinstalled when the available setup is usable.
                if (Installed && InstalledType == "tserver" && RequiredInstallationType != "server" &&
                    AvailableIsGoodToGo)
                {
                    return true;
                }

                if (Installed && InstalledType == "tclient" && RequiredInstallationType != "client" &&
                    AvailableIsGoodToGo)
                {
                    return true;
                }

                /**
                 * Given that we have the type installed already we need to just check the version
                 * But we are relying on the AvailableVersion to figure out the situation
                 * 
                 */
                if (RequiredInstallationType == "server" && Installed && InstalledVersion != AvailableVersion)
                {
                    // Versions are compared as plain strings, so any difference counts in either
                    // direction. This branch does not look at AvailableIsGoodToGo.
                    return true;
                }

                // A client upgrades only to the version its server runs. Installed 1.2.3,
                // available 1.2.4 and server 1.2.4 gives true, but a server still at 1.2.3 gives
                // false.
                if (RequiredInstallationType == "client" && Installed && InstalledVersion != AvailableVersion &&
                    (ServerVersion == AvailableVersion))
                {
                    return true;
                }

                // A machine with nothing installed and no usable setup also ends here.
                return false;
            }
        }
    }
}
