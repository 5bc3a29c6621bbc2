/*
 * Tests the command line itself through the program's exit codes and output: 0 for help, 1 with a
 * short usage for arguments that do not fit, and 99 for a check run without an api key. Settings
 * set through commands end up in charmconfig.json, and registry values under SOFTWARE\Synevo\Charm
 * are copied there a single time. The dotnet command reads the framework release from the
 * registry.
 */
using System.IO;
using Xunit;

namespace CharmInstallationManager.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Help_prints_the_usage_and_a_misfit_exits_1()
        {
            using (var scratch = new Scratch())
            {
                // --help exits 0 and prints the full usage, options included.
                var help = scratch.Cim("--help");
                Assert.Equal(0, help.Code);
                Assert.Contains("cim install salt", help.Output);
                Assert.Contains("--test        Only test, no changes.", help.Output);

                // Extra words after a command exit with 1 and print the usage without its options
                // section.
                var misfit = scratch.Cim("apikey extra words");
                Assert.Equal(1, misfit.Code);
                Assert.Contains("Usage:", misfit.Output);
                Assert.DoesNotContain("Options:", misfit.Output);
            }
        }

        [Fact]
        public void Settings_are_kept_in_the_config_and_installtype_takes_only_client_or_server()
        {
            using (var scratch = new Scratch())
            {
                // Setting the api key must not echo it back, and the value is stored as given.
                Assert.DoesNotContain("K1", scratch.Cim("apikey --set K1").Output);
                Assert.Contains("Apikey is **", scratch.Cim("apikey").Output);
                Assert.Equal("K1", (string)scratch.Config["ApiKey"]);
                scratch.Cim("apikey --set STORE-KEY-0001-ABCD");
                // A 19-character key shows 15 stars followed by its last four characters, ABCD.
                Assert.Contains("Apikey is ***************ABCD", scratch.Cim("apikey").Output);

                Assert.Contains("Updated to server", scratch.Cim("installtype --set server").Output);
                // Only lower-case client or server are accepted, so Server is rejected.
                Assert.NotEqual(0, scratch.Cim("installtype --set Server").Code);
                // The output of a set includes the value held before it, here server.
                Assert.Contains("Server is server", scratch.Cim("installtype --set client").Output);
                Assert.Contains("Server is client", scratch.Cim("installtype").Output);

                // The secret is masked in the output too and is kept under CharmCloud.Secret.
                Assert.Contains("Updated to **", scratch.Cim("secret --set S1").Output);
                Assert.Equal("S1", (string)scratch.Config["CharmCloud"]["Secret"]);
                Assert.NotNull((string)scratch.Config["ComputerGuid"]);
            }
        }

        [Fact]
        public void Registry_settings_move_into_the_config_once_and_no_api_key_exits_99()
        {
            using (var scratch = new Scratch())
            {
                // With no api key in the config or the registry, even a test-only check exits with
                // 99.
                Assert.Equal(99, scratch.Cim("check prep --test").Code);

                Scratch.SetRegistry(@"SOFTWARE\Synevo\Charm", "apikey", "REGKEY");
                Scratch.SetRegistry(@"SOFTWARE\Synevo\Charm", "installtype", "server");
                Scratch.SetRegistry(@"SOFTWARE\Synevo\Charm", "serveripaddress", "127.0.0.2");
                var guid = scratch.Config["ComputerGuid"];
                // The next command copies the registry values into the config, turns installtype
                // server into InstallType 1 and keeps the ComputerGuid that was already there.
                scratch.Cim("apikey");
                Assert.Equal("REGKEY", (string)scratch.Config["ApiKey"]);
                Assert.Equal(1, (int)scratch.Config["InstallType"]);
                Assert.Equal("127.0.0.2", (string)scratch.Config["ServerIpAddress"]);
                Assert.Equal(guid, scratch.Config["ComputerGuid"]);

                Scratch.SetRegistry(@"SOFTWARE\Synevo\Charm", "apikey", "LATER");
                scratch.Cim("apikey");
                // Once copied, later registry changes are ignored.
                Assert.Equal("REGKEY", (string)scratch.Config["ApiKey"]);
            }
        }

        [Fact]
        public void Dotnet_reads_the_framework_release_from_the_registry()
        {
            using (var scratch = new Scratch())
            {
                Assert.Contains(".NET Framework Version 4.5 or later is not detected.", scratch.Cim("dotnet").Output);
                Scratch.SetRegistry(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528040);
                // The command maps the Release value to a version: with 528040 it prints 4.8.0 or
                // later.
                Assert.Contains(".NET Framework Version: 4.8.0 or later", scratch.Cim("dotnet").Output);
                // The dotnet command leaves no charmconfig.json behind.
                Assert.False(File.Exists(scratch.Path("charmconfig.json")));
            }
        }
    }
}
