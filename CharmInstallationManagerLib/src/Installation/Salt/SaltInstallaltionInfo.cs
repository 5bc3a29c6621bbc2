/*
 * Salt minion id read from its config file, left empty when none is found.
 */
namespace CharmInstallationManagerLib.Installation.Salt
{
    public class SaltInstallaltionInfo
    {
        public string SaltId { get; set; } = string.Empty;
    }
}
