/*
 * Passes the shared Charm application-data tree to
 * FolderChecker.CheckFolderExistsAndUsersGroupCanRead, path by path: the Charm root, its default
 * folder, the logs, db, backup and shared subfolders, and then shared\charm. Each call gets the
 * same testOnly flag. Each result is merged into a single StateCheckResults, which is returned.
 */
using CharmInstallationManagerLib.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    public class CharmProgramDataFolderStateChecker : StateChecker
    {
        public override string Name
        {
            get
            {
                return "Charm ProgramData Folder";
            }
        }

        public override int Number
        {
            get
            {
                return 15;
            }
        }

        public override CharmInstallationType ApplyTo
        {
            get
            {
                return CharmInstallationType.Server | CharmInstallationType.Client;
            }
        }

        public override StateCheckRunTime RunAt
        {
            get
            {
                return StateCheckRunTime.BeforePrerequisiesInstalled;
            }
        }

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults state = new StateCheckResults();
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string charmPath = Path.Combine(programDataPath, "Charm");
            string charmDefaultPath = Path.Combine(charmPath, "default");

            // Each check runs on the thread pool but is awaited before the next one starts, so a
            // parent folder is handled before its children and Merge is never called concurrently.
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead(charmPath, testOnly)); });
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead(charmDefaultPath, testOnly)); });

            string[] charmDefaultSubFolders = new string[]
            {
                "logs", "db", "backup", "shared"
            };

            foreach (string subFolder in charmDefaultSubFolders)
            {
                string fullPath = Path.Combine(charmDefaultPath, subFolder);
                await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead(fullPath, testOnly)); });
            }

            // This comes after the loop so that shared has already been checked before its charm
            // subfolder, and the verbatim string adds two levels in one Combine.
            await Task.Run(() => { state.Merge(FolderChecker.CheckFolderExistsAndUsersGroupCanRead(Path.Combine(charmDefaultPath, @"shared\charm"), testOnly)); });

            return state;
        }
    }
}
