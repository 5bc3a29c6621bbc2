/*
 * Checks that the local CouchDB answers and holds the check-or-create step shared by the other
 * CouchDB checkers. CheckState makes one GET to the server root and marks an error on a
 * non-success status or an exception. CheckOrCreate sorts the GET answer into present (success),
 * missing (404) or error (anything else). It flags a missing item as Changed before creating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{
    /// <summary>
    /// Only reports whether CouchDB answers, and never installs it. No answer is an error, not a
    /// change.
    /// </summary>
    public class CouchDbIsInstalled : StateChecker
    {
        /// <summary>
        /// 5984 is CouchDB's default HTTP port; the other checkers build their URLs on this base.
        /// </summary>
        public const string CouchUrl = "http://127.0.0.1:5984";

        public override string Name => "CouchDB Installed";
        public override int Number => 19;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;
        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        /// <summary>
        /// This checker has no dependencies, so dependentResults is not read here.
        /// </summary>
        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();
            try
            {
                using (var client = new HttpClient())
                {
                    // A server that accepts but never answers holds this call up to HttpClient's
                    // default 100-second timeout, and the timeout then lands in the catch.
                    var response = await client.GetAsync(CouchUrl);
                    results.LogMessage("CouchDB answered " + response.StatusCode);
                    results.Errored = !response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                results.Errored = true;
                results.LogMessage("CouchDB is not answering: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Checks that the document or database at url exists and, unless testOnly, creates it with
        /// a PUT of body when it is missing. Skipped when a dependency errored.
        /// </summary>
        internal static async Task<StateCheckResults> CheckOrCreate(string url, string body, bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults)
        {
            var results = new StateCheckResults();
            // Any errored result stops it, not only those of declared dependencies. A null or
            // empty dictionary lets it go on.
            if (dependentResults != null && dependentResults.Values.Any(d => d.Errored))
            {
                results.Errored = true;
                results.LogMessage("Dependent check failed, skipped.");
                return results;
            }

            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        return results;
                    }

                    // For example, a 401 from a CouchDB that wants credentials is reported as an
                    // error, not as a missing item.
                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        results.Errored = true;
                        results.LogMessage($"{url} answered {response.StatusCode}");
                        return results;
                    }

                    // Changed is set before the testOnly check, so a test run still reports what
                    // would be created.
                    results.Changed = true;
                    results.LogMessage($"{url} is missing");
                    if (testOnly)
                    {
                        return results;
                    }

                    // A refused PUT leaves Changed true and also sets Errored.
                    var created = await client.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                    results.Errored = !created.IsSuccessStatusCode;
                    results.LogMessage($"Creating {url} answered {created.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // An exception after Changed was set leaves both Changed and Errored true.
                results.Errored = true;
                results.LogMessage("Unable to reach CouchDB: " + ex.Message);
            }

            return results;
        }
    }
}
