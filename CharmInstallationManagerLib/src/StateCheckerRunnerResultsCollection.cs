/*
 * Stores one result for each checker that ran in a single run. A later checker can then receive
 * the results of the checkers whose types it depends on, and the totals can be computed at any
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib
{

    public class StateCheckerRunnerResultsCollection
    {
        /// <summary>
        /// Keyed by checker instance. The runner uses one shared instance per type, so each type
        /// appears at most once.
        /// </summary>
        private Dictionary<IStateChecker, StateCheckResults> _results = new Dictionary<IStateChecker, StateCheckResults>();

        public void Add(IStateChecker checker, StateCheckResults results)
        {
            // Dictionary.Add throws if the same checker is added twice in one run.
            _results.Add(checker, results);
        }

        /// <summary>
        /// Builds a new dictionary each call. It holds only checkers already added whose exact
        /// runtime type is in parent.Dependencies, and is empty when Dependencies is null.
        /// </summary>
        public IDictionary<IStateChecker, StateCheckResults> GetDependentResults(IStateChecker parent)
        {
            var dependentResults = new Dictionary<IStateChecker, StateCheckResults>();


            if (parent.Dependencies == null)
            {
                return dependentResults;
            }

            foreach (var stateChecker in _results.Keys)
            {
                if (parent.Dependencies.Any(depType => depType == stateChecker.GetType()))
                {
                    dependentResults.Add(stateChecker, _results[stateChecker]);
                }
            }
            return dependentResults;
        }

        public IEnumerable<StateCheckResults> Results => _results.Values;
        /// <summary>
        /// Recomputed on every access. For example, three results with one both changed and errored
        /// give Total 3, Changed 1, Errored 1.
        /// </summary>
        public StateCheckerRunResultTotals ResultTotals 
        => new StateCheckerRunResultTotals()
        {
            Total = _results.Count(),
            Changed = Results.Count(v => v.Changed),
            Errored = Results.Count(v => v.Errored),
        };
    }

}
