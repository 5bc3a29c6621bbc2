/*
 * Ensures a folder exists and grants the built-in Users group inheritable read access to it,
 * reporting into StateCheckResults. CheckFolderExistsAndUsersGroupCanRead drives the other methods
 * in order: existence first, then the access rule. In test-only mode it records each gap and
 * returns instead of fixing it.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;

namespace CharmInstallationManagerLib.Helpers
{
    public static class FolderChecker
    {
        public static bool CheckExists(string folder)
        {
            return Directory.Exists(folder);
        }

        public static void CreateFolder(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        public static bool CheckFolderPermissionsUsersRead(string folder)
        {
            var dirAC = Directory.GetAccessControl(folder);
            // Only explicit rules are read, with inherited ones excluded. Identities come back as
            // SIDs, so they can be compared with the well-known BUILTIN\Users SID whatever the
            // system language.
            var ac = dirAC.GetAccessRules(true, false, typeof(SecurityIdentifier));
            foreach (var o in ac)
            {
                var rule = o as FileSystemAccessRule;

                if (rule != null)
                {
                    
                    // HasFlag requires every bit of Read, so a rule granting ReadAndExecute or
                    // FullControl also matches. The rule must also apply to both subfolders and
                    // files.
                    if (rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null)) &&
                        rule.FileSystemRights.HasFlag(FileSystemRights.Read)       &&
                        rule.InheritanceFlags.HasFlag(InheritanceFlags.ContainerInherit) &&
                        rule.InheritanceFlags.HasFlag(InheritanceFlags.ObjectInherit) &&
                        rule.AccessControlType.HasFlag(AccessControlType.Allow)
                    )
                    {
                        return true;
                    }


                }

            }

            return false;
        }

        public static void CreateFolderPermissionsUSersRead(string folder)
        {
            var dirAC = Directory.GetAccessControl(folder);

            // AddAccessRule only changes the in-memory copy of the ACL; nothing changes on disk
            // until SetAccessControl writes it back.
            dirAC.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Read,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            Directory.SetAccessControl(folder, dirAC);
        }

        public static StateCheckResults CheckFolderExistsAndUsersGroupCanRead(string folderName, bool testOnly)
        {
            var result = new StateCheckResults();
            result.LogMessage($"Checking folder {folderName}");
            if (CheckExists(folderName))
            {
                result.LogMessage("  Folder Exists.");
            }
            else
            {
                result.LogMessage("  Folder Missing!");
                // Changed marks that a gap was found, whether or not it is then fixed.
                result.Changed = true;
                if (testOnly)
                {
                    result.LogMessage("  Test Only, so not creating");
                    // Returning here also skips the permission check, because reading the ACL of a
                    // missing folder would throw.
                    return result;
                }

                result.LogMessage("  Creating Folder");
                CreateFolder(folderName);
            }

            if (CheckFolderPermissionsUsersRead(folderName))
            {
                result.LogMessage("  Folder Permissions Set");
            }
            else
            {
                result.LogMessage("  Folder Permissions missing");
                result.Changed = true;
                if (testOnly)
                {
                    result.LogMessage("  Test Only, so not fixing");
                    return result;
                }
                CreateFolderPermissionsUSersRead(folderName);
                result.LogMessage("  Permissions Created");

            }


            return result;
        }
    }
}
