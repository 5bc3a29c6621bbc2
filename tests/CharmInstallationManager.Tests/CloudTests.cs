using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CharmInstallationManager.Tests
{
    public class CloudTests
    {
        [Fact]
        public void Register_checkreg_changesecret_and_unregister_keep_the_cloud_and_the_config_in_step()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                // The salt minion id is store.a.pc7, and register keeps only its last
                // dot-separated part, pc7, as the computer id.
                File.WriteAllText(scratch.Path(@"C:\salt\conf\minion"), "master: salt\nid: store.a.pc7\n");

                Assert.Contains("Registration Result = True", scratch.Cim("cloud register").Output);
                var guid = (string)scratch.Config["ComputerGuid"];
                // The cloud files each computer under the ComputerGuid taken from the config.
                var record = JObject.Parse(File.ReadAllText(scratch.Path("charmcloud.json")))["Computers"][guid];
                Assert.Equal("pc7", (string)record["ComputerId"]);
                var secret = (string)scratch.Config["CharmCloud"]["Secret"];
                Assert.Equal((string)record["Secret"], secret);
                Assert.Contains("Registration valid -> True", scratch.Cim("cloud checkreg").Output);

                Assert.Contains("Result = True", scratch.Cim("cloud changesecret").Output);
                // Changesecret replaces the secret in both the cloud and the config, so checkreg
                // still passes afterwards.
                Assert.NotEqual(secret, (string)scratch.Config["CharmCloud"]["Secret"]);
                Assert.Contains("Registration valid -> True", scratch.Cim("cloud checkreg").Output);
                // Setting a secret locally that the cloud does not hold makes checkreg fail, and
                // changesecret then exits with 255.
                scratch.Cim("secret --set WRONG");
                Assert.Contains("Registration valid -> False - the secret does not match", scratch.Cim("cloud checkreg").Output);
                Assert.Equal(255, scratch.Cim("cloud changesecret").Code);

                // Registering again restores a matching secret, so the unregister that follows
                // succeeds and empties the local secret.
                scratch.Cim("cloud register");
                Assert.Contains("Unregister result => Computer unregistered", scratch.Cim("cloud unregister").Output);
                Assert.Equal("", (string)scratch.Config["CharmCloud"]["Secret"]);

                scratch.Cim("secret --set S9");
                // With no cloud record left, a plain unregister still exits 0 but keeps the local
                // secret S9; only --force clears it.
                var again = scratch.Cim("cloud unregister");
                Assert.Equal(0, again.Code);
                Assert.Contains("This computer is not registered", again.Output);
                Assert.Equal("S9", (string)scratch.Config["CharmCloud"]["Secret"]);
                scratch.Cim("cloud unregister --force");
                Assert.Equal("", (string)scratch.Config["CharmCloud"]["Secret"]);
            }
        }

        [Fact]
        public void Register_prefers_the_configured_computer_id_to_the_salt_id()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                File.WriteAllText(scratch.Path(@"C:\salt\conf\minion"), "id: store.a.pc7\n");
                var config = scratch.Config;
                // A ComputerId written into charmconfig.json wins over the salt id, so the cloud
                // records till-1 and not pc7.
                config["ComputerId"] = "till-1";
                File.WriteAllText(scratch.Path("charmconfig.json"), config.ToString());

                scratch.Cim("cloud register");
                var cloud = JObject.Parse(File.ReadAllText(scratch.Path("charmcloud.json")));
                Assert.Equal("till-1", (string)cloud["Computers"][(string)scratch.Config["ComputerGuid"]]["ComputerId"]);
            }
        }
    }
}
