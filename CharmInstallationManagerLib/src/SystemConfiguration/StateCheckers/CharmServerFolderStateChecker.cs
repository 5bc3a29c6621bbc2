/*
 * Checker 10 runs only on server installs, before prerequisites are installed. It makes sure each
 * folder in a fixed list under c:\local and c:\charm exists and can be read by the Users group,
 * using FolderChecker. It merges each folder's outcome into one result.
 */
using CharmInstallationManagerLib.Helpers;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    public class CharmServerFolderStateChecker : StateChecker
    {
        public override string Name => "Charm Server Folders";
        public override int Number => 10;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;

        public override StateCheckRunTime RunAt => StateCheckRunTime.BeforePrerequisiesInstalled;

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var state = new StateCheckResults();

            // The awaits run one after another, so c:\local is handled before its subfolders and
            // merges never overlap.
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("c:\\local", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("c:\\local\\db", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("c:\\local\\dbbak", testOnly)); });
            // The db, backup and shared folders are also in checker 9's list, and both checkers
            // apply on a server install. Windows paths ignore case, so the mixed casing names the
            // same folders.
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\db", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\dbbak", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\backup", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\shared", testOnly)); });


            // Changed or Errored is true if it was for any folder.
            return state;
        }
    }
}
