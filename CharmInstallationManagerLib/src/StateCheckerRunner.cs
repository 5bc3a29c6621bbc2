/*
 * Finds every concrete class in this assembly that implements IStateChecker and creates one
 * instance of each in the static constructor. It then orders them with TopologicalSorter, telling
 * it, for each checker, which instances have types listed in that checker's Dependencies. That
 * ordered list is static, so all runner objects share the same checker instances. RunStateCheckers
 * walks the order and keeps only checkers whose ApplyTo and RunAt flags overlap the requested
 * install type and run time. Each of those gets the results of dependencies that already ran, and
 * is logged, reported to Analytics and counted. RunStateChecker runs a single checker picked by
 * its number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;

namespace CharmInstallationManagerLib
{
    /// <summary>
    /// This harness and all the state checkers that follow are to encapuslate the changes that need to be made
    /// to bring a computer and CHARM installation into the correct state. 
    /// When adding a state checker ALWAYS add a number to it and a name
    /// </summary>
    public class StateCheckerRunner
    {

        /// <summary>
        /// Built once by the static constructor and only read afterwards; its order is the order in
        /// which every run method visits the checkers.
        /// </summary>
        private static IEnumerable<IStateChecker> _sortedStateCheckers;
        private static Logger _logger;
        
        static StateCheckerRunner()
        {
            _logger = LogManager.GetCurrentClassLogger();
            //run Topological Sort on the checkers
            {
                _logger.Trace("Initializing State Checkers");
                var unsortedStateCheckers = new List<IStateChecker>();
                // The IsAbstract test leaves out the abstract StateChecker base.
                // Activator.CreateInstance needs a public parameterless constructor, so a checker
                // type without one throws here, which fails the static constructor and every later
                // use of this class.
                var all = Assembly.GetExecutingAssembly().GetTypes()
                                .Where(t =>
                                    t.IsClass &&
                                    !t.IsAbstract &&
                                    typeof(IStateChecker).IsAssignableFrom(t)).ToArray();
                _logger.Trace($"Found {all.Count()} State Checkers");

                foreach (var type in all)
                {

                    var stateChecker = Activator.CreateInstance(type) as IStateChecker;
                    if (stateChecker != null)
                    {
                        unsortedStateCheckers.Add(stateChecker);
                        _logger.Trace($"Adding Checker: {stateChecker}");
                    }

                }

                // The dependency selector is a lazy query run by the sorter. A null Dependencies
                // yields no edges, and a listed type with no instance in the list is silently
                // dropped. Matching is by exact runtime type.
                _sortedStateCheckers =
                    TopologicalSorter.Sort(
                        unsortedStateCheckers,
                        checker => unsortedStateCheckers
                            .Where(sc => checker.Dependencies != null && checker.Dependencies.Contains(sc.GetType())));

            }
        }


        // This low-yield method is being used to anyone calling the class to update the order of operations
        public static void Initialize()
        {
        }


        /// <summary>
        /// An iterator, so nothing is filtered until it is enumerated. Both tests are bitwise
        /// overlaps: with typeToRun = Server, a checker with ApplyTo = Client | Server is kept
        /// (nonzero AND), while one with ApplyTo = Client is skipped.
        /// </summary>
        public IEnumerable<IStateChecker> SortedStateCheckers(CharmInstallationType typeToRun, StateCheckRunTime runTime)
        {
            foreach (var checker in _sortedStateCheckers)
            {
                if ((typeToRun & checker.ApplyTo) != 0 && (runTime & checker.RunAt) != 0)
                {
                    yield return checker;
                }
            }
        }


        /// <summary>
        /// Ignores ApplyTo and RunAt and always applies changes (testOnly false). A number that
        /// matches nothing returns totals of zero. Unlike RunStateCheckers, an exception from
        /// CheckState is not caught here and reaches the caller.
        /// </summary>
        public async Task<StateCheckerRunResultTotals> RunStateChecker(string number)
        {

            var runResults = new StateCheckerRunnerResultsCollection();


            // The match compares text, so "9" finds the checker whose Number is 9, while "009"
            // finds none. If two checkers share a number, the first in sorted order wins.
            var stateChecker = _sortedStateCheckers.FirstOrDefault(s => s.Number.ToString() == number);
            if (stateChecker != null)
            {
                // The collection was just created, so the dependent results passed here are always
                // empty.
                var results = await stateChecker.CheckState(false, runResults.GetDependentResults(stateChecker));
                results.Name = stateChecker.Name;
                results.Number = stateChecker.Number;
                runResults.Add(stateChecker, results);

                if (results.Errored)
                {
                    _logger.Error("  Errored");
                    foreach (var message in results.Messages)
                    {
                        _logger.Error("  " + message);
                    }
                }
                else
                {
                    _logger.Info($"  Result: Changed/NeedsChange = {results.Changed}");
                    foreach (var message in results.Messages)
                    {
                        _logger.Debug("  " + message);
                    }
                }
            }

            return runResults.ResultTotals;
        }


        /// <summary>
        /// Runs a set of State Checkers based on the run time of the checkers and on type of install.
        /// </summary>
        /// <param name="typeToRun"></param>
        /// <param name="runTime"></param>
        /// <param name="testOnly"></param>
        /// <param name="resultCallBack"></param>
        /// <returns></returns>
        public async Task<StateCheckerRunResultTotals> RunStateCheckers(CharmInstallationType typeToRun, StateCheckRunTime runTime, bool testOnly = false, Func<StateCheckResults, bool> resultCallBack = null)
        {
            // A fresh collection for each call. Results are added in sorted order, so a dependency
            // that already ran is visible to later checkers. A dependency skipped by the flag
            // filter has no entry, so the dependent simply gets no result for it.
            var runResults = new StateCheckerRunnerResultsCollection();

            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            foreach (IStateChecker checker in _sortedStateCheckers)
            {
                // Started for every checker, including skipped ones, but only read for those that
                // run.
                var swChecker = System.Diagnostics.Stopwatch.StartNew();

                if ((typeToRun & checker.ApplyTo) != 0 && (runTime & checker.RunAt) != 0)
                {
                    try
                    {
                        _logger.Info($"Running {checker.Name}:");

                        // With testOnly true, checkers report Changed as "needs change" without
                        // applying it.
                        var results = await checker.CheckState(testOnly, runResults.GetDependentResults(checker));
                        results.Name = checker.Name;
                        results.Number = checker.Number;
                        
                        // The callback's return value is ignored. It is invoked before Add, so an
                        // exception it throws lands in the catch below, which records the checker
                        // as errored and invokes the callback again.
                        resultCallBack?.Invoke(results);

                        runResults.Add(checker, results);

                        if (results.Errored)
                        {
                            _logger.Error("  Errored");
                            foreach (var message in results.Messages)
                            {
                                _logger.Error("  " + message);
                            }
                        }
                        else
                        {
                            _logger.Info($"  Result: Changed/NeedsChange = {results.Changed}");
                            foreach (var message in results.Messages)
                            {
                                _logger.Debug("  " + message);
                            }
                        }

                        Analytics.ReportStateCheckerResults(results.Number, results.Name, results.Changed, results.Errored, swChecker.ElapsedMilliseconds);


                    }
                    catch (Exception ex)
                    {
                        // An exception becomes an errored result with Changed false and no
                        // messages, so the loop continues with the next checker, and dependents
                        // see this checker as errored.
                        _logger.Error(ex, "  Exception Thrown: " + ex.Message);
                        var results = new StateCheckResults()
                        {
                            Errored = true,
                            Name = checker.Name,
                            Number = checker.Number
                        };
                        runResults.Add(checker, results);

                        Analytics.ReportStateCheckerResults(results.Number, results.Name, results.Changed, results.Errored, swChecker.ElapsedMilliseconds);
                        resultCallBack?.Invoke(results);

                    }

                }

            }

            // Reported once, after the loop. The elapsed time also covers skipped checkers.
            Analytics.ReportRunResults(runResults.ResultTotals, swTotal.ElapsedMilliseconds);
            await Analytics.FlushCache();


            return runResults.ResultTotals;
        }
    }
}
