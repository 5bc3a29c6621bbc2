using System.Configuration;
using System.DirectoryServices.AccountManagement;

namespace CharmInstallationManagerLib.Helpers
{
    /// <summary>
    /// The local user that the Charm scheduled tasks run as.
    /// </summary>
    public static class CharmUserHelper
    {
        public const string CharmUserName = "CharmServices";
        /// <summary>
        /// Kept in the program's settings (cim.exe.config), not in the code.
        /// </summary>
        public static string CharmUserPassword => ConfigurationManager.AppSettings["CharmUserPassword"];

        public static UserPrincipal GetCharmUser()
        {
            var context = new PrincipalContext(ContextType.Machine);
            return UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, CharmUserName);
        }

        public static void CreateCharmUser()
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var user = new UserPrincipal(context, CharmUserName, CharmUserPassword, true))
            {
                user.Description = "Runs the Charm scheduled tasks";
                user.PasswordNeverExpires = true;
                user.UserCannotChangePassword = true;
                user.Save();
            }
        }
    }
}
