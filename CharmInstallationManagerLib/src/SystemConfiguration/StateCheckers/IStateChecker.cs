using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.SystemConfiguration.StateCheckers
{
    /// <summary>
    /// Represents a state that the user needs for CharmCloud.
    /// </summary>
    public interface IStateChecker
    {
        /// <summary>
        /// What is the name of this state check
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// what is the assigned number of the state
        /// </summary>
        int Number { get; }

        /// <summary>
        /// Is this state for a Server or a Client?
        /// </summary>
        CharmInstallationType ApplyTo { get; }

        /// <summary>
        /// The stage at which the check runs. This is a flags value, so a checker may name several
        /// stages.
        /// </summary>
        StateCheckRunTime RunAt { get;  }

        /// <summary>
        /// Checks whether the represented state is the proper state and reports the results
        /// </summary>
        Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null);

        /// <summary>
        /// Types of the checkers that must run first. Their results are passed in as
        /// dependentResults.
        /// </summary>
        Type[] Dependencies { get; }
    }

    /// <summary>
    /// Flags, so Server | Client (3) means a check applies to both kinds of installation.
    /// </summary>
    [Flags]
    public enum CharmInstallationType
    {
        Server=1,
        Client=2
    }


    [Flags]
    public enum StateCheckRunTime
    {
        BeforePrerequisiesInstalled=1,
        PrerequisitesInstalled=2,        
        CharmInstalled=4,
        ReleaseChannelCheck = 8,
        Realtime = 16,

        /// <summary>
        /// Composite masks: AllUpToPrerequisitesInstalled is 1|2 = 3 and AllUpToCharmInstalled is
        /// 3|4 = 7.
        /// </summary>
        AllUpToPrerequisitesInstalled = BeforePrerequisiesInstalled | PrerequisitesInstalled,
        AllUpToCharmInstalled = AllUpToPrerequisitesInstalled | CharmInstalled,

    }
}
