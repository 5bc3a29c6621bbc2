/*
 * Probes the Charm server over a local HTTP endpoint on server installs and, when it does not
 * answer with success, restarts the service once and probes again. CheckIt issues a GET and treats
 * any success status as responding; any other status or an exception counts as not responding, and
 * the cause is logged. CheckState sets Changed from the first probe. Outside test mode, a failed
 * probe leads to stop-and-kill, a short pause, start, a longer pause and one more probe, whose
 * failure sets Errored.
 */
using System;
using System.Net.Http;
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Newtonsoft.Json;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmServerRespondingStateChecker : StateChecker
    {
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public override string Name
        {
            get { return "Charm Server Responding"; }
        }

        public override int Number => 13;

        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;

        /// <summary>
        /// Depends on the running checker, yet CheckState does not read dependentResults, so the
        /// probe runs even when that checker errored.
        /// </summary>
        public override Type[] Dependencies =>
        new Type[] { typeof(CharmServerRunningStateChecker) };

        public override StateCheckRunTime RunAt => StateCheckRunTime.CharmInstalled;

        public override async System.Threading.Tasks.Task<StateCheckResults> CheckState(bool testOnly, System.Collections.Generic.IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults results = new StateCheckResults();

            //Always Check Responding...but this is an additional option
            results.Changed = !await CheckIt();

            //If we can check it...try to fix it
            if (results.Changed && !testOnly)
            {
                //But only 1x : try to restart it
                results.LogMessage("Failing, Restarting service to try again");
                await CharmController.StopAndKillService();
                results.LogMessage("Service stopped");
                // Thread.Sleep blocks the thread for 3000 ms here and 10000 ms below, so one
                // restart attempt takes at least 13 seconds plus the stop and start calls.
                Thread.Sleep(3000);
                results.LogMessage("Service Starting");
                await CharmController.StartService();
                results.LogMessage("Waiting a littlebit for service to startup...");
                Thread.Sleep(10000);

                // Only one restart is tried; a second failure keeps Changed true and adds Errored.
                if (!await CheckIt())
                {
                    results.Errored = true;
                    results.LogMessage("Still Failing");
                }
            }

            return results;

        }

        private async Task<bool> CheckIt()
        {
            try
            {
                // A new HttpClient is created for each probe and disposed when the probe finishes.
                using (HttpClient client = new HttpClient())
                {
                    client.BaseAddress = new Uri("http://127.0.0.1:10173");
                    client.DefaultRequestHeaders.Accept.Clear();

                    var response = await client.GetAsync("/JSMSInt/connectionString");
                    if (response.IsSuccessStatusCode)
                    {
                        // Parse the response body.
                        await response.Content.ReadAsStringAsync();
                        return true;
                    }
                    else
                    {
                        _logger.Error("Response code = " + response.StatusCode);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception " + ex.Message);
                return false;
            }
        }
    }
}
