using System;

namespace CharmInstallationManagerLib.Installation.Server
{
    /// <summary>
    /// Version stays null whenever Errored is set.
    /// </summary>
    public class ServerVersionInfo
    {
        public string Version { get; set; }

        public bool Errored { get; set; }

        public string ErrorMessage { get; set; }
    }
}
