/*
 * Ensures the Charm service user account exists on both server and client installs, before
 * prerequisites are installed. CheckState asks CharmUserHelper for the user; when none is found it
 * sets Changed and, unless testOnly, creates it.
 */
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmServiceUserExists : StateChecker
    {
        public override string Name
        {
            get
            {
                return $"Charm Service User Exists";
            }
        }

        public override int Number => 3;

        public override CharmInstallationType ApplyTo
        {
            // The flags are combined, so this checker applies to either install type.
            get { return CharmInstallationType.Server | CharmInstallationType.Client; }
        }

        public override StateCheckRunTime RunAt => StateCheckRunTime.BeforePrerequisiesInstalled;

        public override async Task<StateCheckResults> CheckState(bool testOnly, System.Collections.Generic.IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults results = new StateCheckResults();

            if (CharmUserHelper.GetCharmUser() == null)
            {
                results.Changed = true;

                //CAN WE CHECK?
                if (testOnly)
                {
                    return results;
                }

                // The outcome of creation is not checked, so Changed stays true and Errored stays
                // false unless CreateCharmUser throws.
                CharmUserHelper.CreateCharmUser();
            }

            return results;

        }
    }
}
