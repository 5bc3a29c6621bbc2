/*
 * Checker 9 runs for both client and server installs, before prerequisites are installed. It makes
 * sure each folder in a fixed list under c:\charm exists and can be read by the Users group, using
 * FolderChecker. It merges each folder's outcome into one result.
 */
using CharmInstallationManagerLib.Helpers;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    public class CharmFolderStateChecker : StateChecker
    {
        public override string Name => "Charm Folders";
        /// <summary>
        /// 009 is an integer literal equal to 9, so it is shown and matched as "9".
        /// </summary>
        public override int Number => 009;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Client | CharmInstallationType.Server;

        public override StateCheckRunTime RunAt => StateCheckRunTime.BeforePrerequisiesInstalled;

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var state = new StateCheckResults();

            // Each folder is awaited before the next starts, so parents are handled before their
            // subfolders, and Merge, which appends to a List, is never called by two threads at
            // once.
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("c:\\charm", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("c:\\charm\\logs", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\db", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\backup", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\shared", testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead("C:\\charm\\shared\\charm", testOnly)); });
            
            // Changed or Errored is true if it was for any folder.
            return state;
        }
    }
}
