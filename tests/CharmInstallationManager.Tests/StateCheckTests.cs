/*
 * Runs cim's check and scheck commands in a scratch folder set up as a client or a server and
 * reads the "Results: Ran= Chg= Err=" summary it prints. Counts are compared for a --test run,
 * which writes nothing, and for a real run, which applies changes; a later --test run then shows
 * what is already in place. Each test gets a fresh instance, and the constructor and Dispose both
 * remove the Charm folder under /usr/share, so no test sees another's links. The last test calls
 * TopologicalSorter directly, with no cim process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CharmInstallationManagerLib.Helpers;
using Xunit;

namespace CharmInstallationManager.Tests
{
    public class StateCheckTests : IDisposable
    {
        // Under Mono the all-users application data folder is /usr/share; checker 15 makes Charm in it.
        const string ProgramDataCharm = "/usr/share/Charm";

        public StateCheckTests()
        {
            // Clears the folder before the test too, in case an earlier run ended without
            // disposing.
            Dispose();
        }

        public void Dispose()
        {
            if (Directory.Exists(ProgramDataCharm)) Directory.Delete(ProgramDataCharm, true);
        }

        /// <summary>
        /// Every check run must exit with code 0 even when checkers fail; failures show only in the
        /// Err count of the summary line.
        /// </summary>
        static void AssertResults(Scratch scratch, string args, int ran, int changed, int errored)
        {
            var run = scratch.Cim(args);
            Assert.Equal(0, run.Code);
            Assert.Contains($"Results: Ran={ran} Chg={changed} Err={errored}", run.Output);
        }

        [Fact]
        public void Check_runs_the_client_checkers_of_each_stage()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                // With --test nothing is written, so tasks.json does not exist afterwards.
                AssertResults(scratch, "check prep --test", 7, 6, 1);
                Assert.False(File.Exists(scratch.Path("tasks.json")));
                // On Unix the backslash is not a separator, so "c:\charm" is one folder name
                // inside the scratch folder.
                AssertResults(scratch, "check prep", 7, 3, 4);
                Assert.True(Directory.Exists(scratch.Path(@"c:\charm")));
                AssertResults(scratch, "check prereq --test", 4, 0, 2);
                // No client checker belongs to the realtime stage, so all three counts are zero.
                AssertResults(scratch, "check realtime", 0, 0, 0);

                var debug = scratch.Cim("check all --test --debug");
                Assert.Contains("Results: Ran=10 Chg=1 Err=7", debug.Output);
                Assert.Contains("DEBUG   args: check all --test --debug", debug.Output);
                Assert.Contains("TRACE Adding Checker: Client Server:000001 :System - RDP Enabled", debug.Output);
                Assert.DoesNotContain("TRACE", scratch.Cim("check all --test").Output);
            }
        }

        [Fact]
        public void Check_runs_the_server_checkers_and_a_second_run_finds_tasks_and_firewall_in_place()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("server");
                // The SQL Server process must take connections before the server checkers run.
                scratch.StartSqlServer();
                AssertResults(scratch, "check prep --test", 10, 9, 1);
                AssertResults(scratch, "check prep", 10, 5, 5);
                Assert.Contains("Charm Server Integration Services", File.ReadAllText(scratch.Path("firewall.json")));
                // After the real run only one checker still reports a change.
                AssertResults(scratch, "check prep --test", 10, 1, 5);
                AssertResults(scratch, "check prereq --test", 16, 3, 10);
                AssertResults(scratch, "check prereq", 16, 3, 10);
                // The prereq stage writes the database location into charmconfig.json.
                Assert.EndsWith(@"\charm", (string)scratch.Config["Connection"]["DatabaseLocation"]);
                AssertResults(scratch, "check all", 28, 1, 20);
            }
        }

        [Fact]
        public void Scheck_runs_one_checker_by_its_number()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                var rdp = scratch.Cim("scheck 12");
                Assert.Contains("Result: Changed/NeedsChange = True", rdp.Output);
                Assert.Contains("Results: Ran=1 Chg=1 Err=0", rdp.Output);
                // An unknown checker number runs nothing and reports no error.
                Assert.Contains("Results: Ran=0 Chg=0 Err=0", scratch.Cim("scheck 999").Output);

                Directory.CreateDirectory(ProgramDataCharm + "/default");
                // With a default folder present, checker 16 makes an _active link to it; the
                // second run finds the link in place and changes nothing.
                Assert.Contains("Results: Ran=1 Chg=1 Err=0", scratch.Cim("scheck 16").Output);
                Assert.Contains("Results: Ran=1 Chg=0 Err=0", scratch.Cim("scheck 16").Output);
                Assert.Equal(ProgramDataCharm + "/default", NCode.ReparsePoints.ReparsePointFactory.Provider.GetLink(ProgramDataCharm + "/_active").Target);
            }
        }

        [Fact]
        public void Checkers_are_sorted_after_their_dependencies_and_a_cycle_is_refused()
        {
            var dependencies = new Dictionary<string, string[]> { ["a"] = new[] { "b" }, ["b"] = new[] { "c" }, ["c"] = new string[0] };
            // a needs b and b needs c, so c comes first and a last.
            Assert.Equal(new[] { "c", "b", "a" }, TopologicalSorter.Sort(new[] { "a", "b", "c" }, n => dependencies[n]));

            // c now needs a, closing a cycle.
            dependencies["c"] = new[] { "a" };
            Assert.Throws<ArgumentException>(() => TopologicalSorter.Sort(new[] { "a", "b", "c" }, n => dependencies[n]));
        }
    }
}
