/*
 * The base for checkers. Subclasses supply the name, number, install types and CheckState. RunAt
 * and Dependencies have defaults, and ToString gives a one-line form used in trace logs.
 */
using NLog;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    public abstract class StateChecker : IStateChecker
    {
        public abstract string Name { get; }
        public abstract int Number { get; }
        public abstract CharmInstallationType ApplyTo { get; }

        /// <summary>
        /// Default run time for checkers that do not override it.
        /// </summary>
        public virtual StateCheckRunTime RunAt => StateCheckRunTime.AllUpToPrerequisitesInstalled;

        /// <summary>
        /// Check State returns the results of checking, and unless testOnly, of changing the state.
        /// </summary>
        /// <param name="testOnly"></param>
        /// <param name="dependentResults"></param>
        /// <returns></returns>
        public abstract Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null);
        /// <summary>
        /// Null means no dependencies; both the runner and the results collection treat it as
        /// empty.
        /// </summary>
        public virtual System.Type[] Dependencies => null;


        public override string ToString()
        {
            var result = "";
            // A missing flag is replaced by six spaces so the columns line up across checkers.
            result += ApplyTo.HasFlag(CharmInstallationType.Client) ? "Client" : "      ";
            result += " ";
            result += ApplyTo.HasFlag(CharmInstallationType.Server) ? "Server" : "      ";
            // RunAt is written as binary, padded to six digits. A value of 5 gives "000101", so a
            // checker for both install types prints "Client Server:000101 :" and then its name.
            var bin = System.Convert.ToString((int)RunAt, 2).PadLeft(6, '0');
            bin += " ";
            result += ":" + bin + ":" + Name;

            return result;
        }

    }
}
