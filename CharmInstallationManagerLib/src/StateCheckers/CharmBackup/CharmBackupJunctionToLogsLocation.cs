/*
 * A state checker that makes the backup logs path a junction to the main logs folder on server
 * installs. CheckState errors out without changes when any dependency errored. It reports no
 * change when the junction already points at the logs folder. Otherwise it removes whatever is at
 * the junction path and creates a new junction. With testOnly it only reports that a change is
 * needed, and file-system errors are not caught here.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using CharmInstallationManagerLib.Database;
using NCode.ReparsePoints;

namespace CharmInstallationManagerLib.StateCheckers.CharmBackup
{
    public class CharmBackupJunctionToLogsLocation : StateChecker
    {
        public const string CharmBackupLogsJunctionName = @"C:\charm\backup\logs";

        public override string Name
        {
            get { return "Charm Backup - Junction to Logs Folder"; }
        }

        public override int Number
        {
            get { return 62; }
        }

        public override CharmInstallationType ApplyTo
        {
            get { return CharmInstallationType.Server; }
        }

        public override StateCheckRunTime RunAt
        {
            get { return StateCheckRunTime.PrerequisitesInstalled; }
        }

        /// <summary>
        /// Checkers that must run first; their results arrive in dependentResults.
        /// </summary>
        public override Type[] Dependencies
        {
            get
            {
                return new[] {
                    typeof(CharmFolderStateChecker),
                    typeof(SqlServerCharmDatabaseAPIKeyMatches)
                };
            }
        }

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var myResult = new StateCheckResults();

            if (dependentResults != null)
            {
                if (dependentResults.Values.Any(d => d.Errored))
                {
                    myResult.Errored = true;
                    myResult.LogMessage("Dependent check failed, skipped.");
                    return myResult;
                }
            }

            string path = @"C:\charm\logs";

            var provider = ReparsePointFactory.Provider;
            if (Directory.Exists(path) && Directory.Exists(CharmBackupLogsJunctionName))
            {
                var link = provider.GetLink(CharmBackupLogsJunctionName);
                // The target match ignores case and a trailing backslash, so C:\Charm\Logs\
                // matches C:\charm\logs.
                if (link.Type == LinkType.Junction && link.Target.ToLower().TrimEnd('\\') == path.ToLower().TrimEnd('\\'))
                {
                    myResult.Changed = false;
                    myResult.Errored = false;
                    return myResult;
                }
                myResult.Changed = true;
                if (testOnly)
                {
                    return myResult;
                }
                // A non-recursive delete removes the existing junction or an empty folder, so the
                // new link can take its place.
                Directory.Delete(CharmBackupLogsJunctionName);
            }

            // When either directory is missing, the comparison above is skipped and the checker
            // goes straight to creating the junction.
            myResult.Changed = true;
            if (testOnly)
            {
                return myResult;
            }

            provider.CreateLink(CharmBackupLogsJunctionName, path, LinkType.Junction);


            return myResult;
        }
    }
}
