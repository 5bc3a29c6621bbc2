/*
 * Result of looking for an installable setup. A provider sets IsGoodToGo true only on a successful
 * lookup; otherwise Message explains why not.
 */
using System;

namespace CharmInstallationManagerLib.Installation.SetupInfoProvider
{
    public class AvailableVersionInfo
    {
        public string SetupExeLocation { get; set; }
        public string Version { get; set; }
        public bool IsLocal { get; set; }

        public string Message { get; set; }

        public bool IsGoodToGo { get; set; }
    }
}
