/*
 * Tests cim's version commands (info server, current, upgrade, download and install salt) by
 * running it as a process in a Scratch folder. Server endpoints come from StaticWeb listeners on
 * ports 10173 and 10175, and the installed version and type come from values set under the
 * uninstall key in the Mono registry, which Scratch empties for each test. The exit code of
 * current tells whether an upgrade is due: 0 when not, 1 when it is; upgrade returns 2 or 3 when
 * the installed version is checked after running the setup file, and 0 when no upgrade was run.
 * The last test checks the ShouldUpgrade rule of CurrentInstallationInfo directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using CharmInstallationManagerLib.Installation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CharmInstallationManager.Tests
{
    public class VersionTests
    {
        /// <summary>
        /// Served as the server's index: the current version is 1.2.3 and the setup file is named
        /// relative to the index.
        /// </summary>
        const string IndexJson = "{\"current\":\"1.2.3\",\"url\":\"setup.exe\"}";

        // The Charm installer can't be had here: this one writes the version in next-version.txt into
        // the uninstall key, as the installer does.
        const string FakeInstaller = @"
class Setup { static void Main(string[] args) {
    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@""" + Scratch.UninstallKey + @""")) {
        key.SetValue(""DisplayVersion"", System.IO.File.ReadAllText(""next-version.txt""));
        key.SetValue(""Inno Setup: Setup Type"", string.Join("" "", args).Contains(""/TYPE=tclient"") ? ""tclient"" : ""tserver"");
    } } }";

        /// <summary>
        /// Marks the product as installed with this version and setup type, as the installer would
        /// leave it in the registry.
        /// </summary>
        static void SetInstalled(string version, string type)
        {
            Scratch.SetRegistry(Scratch.UninstallKey, "DisplayVersion", version);
            Scratch.SetRegistry(Scratch.UninstallKey, "Inno Setup: Setup Type", type);
        }

        [Fact]
        public void Info_server_prints_the_servers_version_or_the_error()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                using (var web = new StaticWeb(10173))
                {
                    web.Add("/JSMSInt/version", "\"1.2.3.4\"");
                    Assert.Contains("Server version = 1.2.3", scratch.Cim("info server").Output);
                }
                // The listener is closed here, so the request fails and cim prints the error text
                // instead of a version.
                Assert.Contains("Error retreiving server version: Unexpected exception:", scratch.Cim("info server").Output);
            }
        }

        [Fact]
        public void Current_on_a_client_compares_the_installed_version_with_the_servers_and_reports_it()
        {
            using (var scratch = new Scratch())
            using (var web = new StaticWeb(10173, 10175))
            {
                scratch.SetUp("client");
                // Port 10173 answers the version request and port 10175 serves the index and setup
                // file.
                web.Add("/JSMSInt/version", "\"1.2.3.4\"");
                web.Add("/shared/charm/index.json", IndexJson);

                // Installed 1.2.3 equals the index's 1.2.3, so current exits 0.
                SetInstalled("1.2.3", "tclient");
                var current = scratch.Cim("current");
                Assert.Equal(0, current.Code);
                Assert.Contains("Upgrade Needed         : False", current.Output);

                // Installed 1.2.2 is older than 1.2.3, so current exits 1 and reports the download
                // location on port 10175.
                SetInstalled("1.2.2", "tclient");
                current = scratch.Cim("current");
                Assert.Equal(1, current.Code);
                Assert.Contains("Location               : http://127.0.0.1:10175/", current.Output);
                Assert.Contains("Upgrade Needed         : True", current.Output);
                // cim records the installed version in charmcloud.json under the ComputerGuid it
                // stored in the config.
                var report = JObject.Parse(File.ReadAllText(scratch.Path("charmcloud.json")))["VersionReports"][(string)scratch.Config["ComputerGuid"]];
                Assert.Equal("1.2.2", (string)report["DisplayVersion"]);
            }
        }

        [Fact]
        public void Current_on_a_server_reads_the_local_index()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("server");
                SetInstalled("1.2.3", "tserver");
                // A server reads the index from its own shared folder; on Unix
                // "C:\charm\shared\charm" is one folder name inside the scratch folder.
                Directory.CreateDirectory(scratch.Path(@"C:\charm\shared\charm"));
                File.WriteAllText(scratch.Path(@"C:\charm\shared\charm\index.json"), "{\"current\":\"1.2.4\",\"url\":\"setup.exe\"}");
                // An empty setup file is enough for the index to count as local.
                File.WriteAllText(Path.Combine(scratch.Path(@"C:\charm\shared\charm"), "setup.exe"), "");

                var current = scratch.Cim("current");
                Assert.Equal(1, current.Code);
                Assert.Contains("Version                : 1.2.4", current.Output);
                Assert.Contains("Is Local               : True", current.Output);
            }
        }

        [Fact]
        public void Upgrade_runs_the_setup_file_and_checks_the_version_it_installed()
        {
            using (var scratch = new Scratch())
            using (var web = new StaticWeb(10173, 10175))
            {
                scratch.SetUp("client");
                web.Add("/JSMSInt/version", "\"1.2.3.4\"");
                web.Add("/shared/charm/index.json", IndexJson);
                // The compiled setup file is also served by port 10175, so cim downloads and runs
                // it in the scratch folder, where it reads next-version.txt.
                Scratch.Compile(scratch.Path("setup.exe"), FakeInstaller);
                web.Files["/shared/charm/setup.exe"] = File.ReadAllBytes(scratch.Path("setup.exe"));
                SetInstalled("1.2.2", "tclient");

                // The setup installs 1.2.0 instead of the required 1.2.3: upgrade exits 2 and logs
                // UPGRADED=True SUCCESS=False.
                File.WriteAllText(scratch.Path("next-version.txt"), "1.2.0");
                var upgrade = scratch.Cim("upgrade");
                Assert.Equal(2, upgrade.Code);
                Assert.Contains("UPGRADE-CHECK CV=1.2.2/tclient RV=1.2.3/client UPGRADED=True SUCCESS=False", upgrade.Output);

                // Now the setup installs 1.2.3, and upgrade ends with code 3.
                File.WriteAllText(scratch.Path("next-version.txt"), "1.2.3");
                Assert.Equal(3, scratch.Cim("upgrade").Code);

                // With 1.2.3 installed no upgrade is run: code 0 and UPGRADED=False.
                upgrade = scratch.Cim("upgrade");
                Assert.Equal(0, upgrade.Code);
                Assert.Contains("UPGRADED=False", upgrade.Output);
            }
        }

        [Fact]
        public void Download_on_a_server_stops_at_the_refused_licence_and_on_a_client_does_nothing()
        {
            using (var scratch = new Scratch())
            {
                // The cloud file offers version 1.2.5, which only a server store acts on.
                File.WriteAllText(scratch.Path("charmcloud.json"), "{\"LatestVersion\":{\"Version\":\"1.2.5\",\"Channel\":\"release\",\"Url\":\"http://127.0.0.1:10175/setup-1.2.5.exe\"}}");
                scratch.SetUp("client");
                Assert.DoesNotContain("Cloud Version Info", scratch.Cim("download").Output);

                scratch.SetUp("server");
                var download = scratch.Cim("download");
                Assert.Contains("Version:                 1.2.5", download.Output);
                // With no licence in the cloud data the download stops before writing the local
                // index.
                Assert.Contains("No license information returned from cloud.", download.Output);
                Assert.False(File.Exists(scratch.Path(@"c:\charm\shared\charm\index.json")));
            }
        }

        [Fact]
        public void Install_salt_runs_the_minion_installer_with_the_safe_computer_id()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                var config = scratch.Config;
                // Spaces, semicolons and slashes are dropped from the computer id, so "pc 7;/x"
                // reaches the installer as "pc7x".
                config["ComputerId"] = "pc 7;/x";
                File.WriteAllText(scratch.Path("charmconfig.json"), config.ToString());
                // Before the minion installer exists, cim reports it missing.
                Assert.Contains("Can't find installer", scratch.Cim("install salt").Output);

                // File.Exists reads the path as one name in the current folder; Mono's shell
                // execute drops the drive and starts /charm/prereq/salt-minion-x64.exe.
                var createdRoot = !Directory.Exists("/charm");
                try
                {
                    Directory.CreateDirectory("/charm/prereq");
                    Scratch.Compile("/charm/prereq/salt-minion-x64.exe", "class Salt { static void Main(string[] a) { System.IO.File.WriteAllText(\"salt-args.txt\", string.Join(\" \", a)); } }");
                    // Marked executable so the started path can run without mono.
                    Process.Start("chmod", "+x /charm/prereq/salt-minion-x64.exe").WaitForExit();
                    // The copy under the single-name path inside the scratch folder is what cim's
                    // existence check finds.
                    File.Copy("/charm/prereq/salt-minion-x64.exe", scratch.Path(@"C:\charm\prereq\salt-minion-x64.exe"));
                    Assert.Contains("Started process, waiting...", scratch.Cim("install salt").Output);
                    Assert.Equal("/S /master=saltmaster.example /minion-name=pc7x", File.ReadAllText(scratch.Path("salt-args.txt")));
                }
                finally
                {
                    // /charm is removed only when this test made it, leaving any folder that was
                    // already there.
                    if (createdRoot) Directory.Delete("/charm", true);
                }
            }
        }

        [Fact]
        public void An_upgrade_is_due_for_a_missing_or_wrong_type_install_and_for_a_version_the_server_runs()
        {
            // With nothing installed, the result follows AvailableIsGoodToGo.
            Assert.True(new CurrentInstallationInfo { Installed = false, AvailableIsGoodToGo = true }.ShouldUpgrade);
            Assert.False(new CurrentInstallationInfo { Installed = false, AvailableIsGoodToGo = false }.ShouldUpgrade);
            // An install of the wrong type is upgraded.
            Assert.True(new CurrentInstallationInfo { Installed = true, InstalledType = "tserver", RequiredInstallationType = "client", AvailableIsGoodToGo = true }.ShouldUpgrade);
            // A server install is upgraded to a newer available version even without
            // AvailableIsGoodToGo.
            Assert.True(new CurrentInstallationInfo { Installed = true, InstalledType = "tserver", RequiredInstallationType = "server", InstalledVersion = "1.0.0", AvailableVersion = "1.0.1" }.ShouldUpgrade);
            // A client is not upgraded to 1.0.1 while the server still runs 1.0.0.
            Assert.False(new CurrentInstallationInfo { Installed = true, InstalledType = "tclient", RequiredInstallationType = "client", InstalledVersion = "1.0.0", AvailableVersion = "1.0.1", ServerVersion = "1.0.0", AvailableIsGoodToGo = true }.ShouldUpgrade);
        }
    }
}
