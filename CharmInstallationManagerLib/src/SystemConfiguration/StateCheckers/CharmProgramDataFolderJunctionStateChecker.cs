/*
 * Ensures that a junction named _active under the shared Charm application-data folder points at
 * its default subfolder, for both server and client installs, before prerequisites are installed.
 * It declares the Charm ProgramData folder checker as its dependency. It marks itself errored and
 * stops if any supplied dependent result has errored. When default exists and _active is already a
 * junction, it reports no change. Otherwise it reports a change and, unless only testing, creates
 * the junction.
 */
using System;
using System.Collections.Generic;
using NCode.ReparsePoints;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    public class CharmProgramDataFolderJunctionStateChecker : StateChecker
    {
        public override string Name
        {
            get
            {
                return "Charm ProgramDataFolder Junction";
            }
        }

        public override int Number
        {
            get
            {
                return 16;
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

        public override Type[] Dependencies
        {
            get
            {
                return new Type[]
                {
                    typeof(CharmProgramDataFolderStateChecker)
                };
            }
        }

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults state = new StateCheckResults();

            // A null dictionary skips this gate entirely, and an empty one passes it because Any
            // finds nothing.
            if (dependentResults != null)
            {
                if (dependentResults.Values.Any(d => d.Errored))
                {
                    state.Errored = true;
                    state.LogMessage("Dependent check failed, skipped.");
                    return state;
                }
            }

            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string charmPath = Path.Combine(programDataPath, "Charm");
            string defaultPath = Path.Combine(charmPath, "default");
            // With ProgramData at C:\ProgramData, this gives C:\ProgramData\Charm\_active as the
            // link and C:\ProgramData\Charm\default as its target.
            string linkedPath = Path.Combine(charmPath, "_active");
            
            // The same provider is used both to inspect _active and, further down, to create it.
            IReparsePointProvider reparsePoint = ReparsePointFactory.Provider;

            if (Directory.Exists(defaultPath) && Directory.Exists(linkedPath))
            {
                // Only a junction counts as done, so a symbolic link or a plain folder at _active
                // falls through to the change path.
                if (reparsePoint.GetLink(linkedPath).Type == LinkType.Junction)
                {
                    state.Changed = false;
                    state.Errored = false;
                    return state;
                }
            }

            // When only testing, a missing or non-junction _active is left untouched and the
            // result reports the change it needs.
            state.Changed = true;
            if (testOnly) return state;
            // Fails if _active exists as an ordinary folder.
            reparsePoint.CreateLink(linkedPath, defaultPath, LinkType.Junction);

            return state;
        }
    }
}
