using System.IO;
using Xunit;

namespace CharmInstallationManager.Tests
{
    public class DatabaseTests
    {
        const string Image = @"{""Files"":[{""LogicalName"":""charm"",""PhysicalName"":""D:\\charm.mdf"",""Type"":""D""},{""LogicalName"":""charm_log"",""PhysicalName"":""D:\\charm_log.ldf"",""Type"":""L""}],
            ""SystemSetting"":[{""id"":1,""setting"":""system.apikey"",""value"":""FROMIMAGE""},{""id"":4,""setting"":""system.backup.folder"",""value"":""c:\\local\\dbbak""}]}";

        [Fact]
        public void Charmsetting_reads_updates_and_creates_a_setting()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                scratch.StartSqlServer();
                Assert.Contains("Db Setting Updated To = V1", scratch.Cim("charmsetting system.apikey --set V1").Output);
                // The second set updates the existing row rather than adding one, which the single
                // match in db.json confirms.
                Assert.Contains("Db Setting Updated To = V2", scratch.Cim("charmsetting system.apikey --set V2").Output);
                Assert.Contains("Db Setting system.apikey = V2", scratch.Cim("charmsetting system.apikey").Output);
                // A setting with no row prints an empty value instead of failing.
                Assert.Contains("Db Setting other.key = ", scratch.Cim("charmsetting other.key").Output);
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(scratch.Path("db.json")), "system.apikey"));
            }
        }

        [Fact]
        public void Dbi_lists_and_restores_images_by_name_or_path()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("client");
                scratch.StartSqlServer();
                Directory.CreateDirectory(scratch.Path("prereq"));
                // Images in the prereq folder are listed and installed by file name without the
                // extension: store.charmsqlbak becomes store.
                File.WriteAllText(scratch.Path("prereq/store.charmsqlbak"), Image);
                File.WriteAllText(scratch.Path("elsewhere.charmsqlbak"), Image.Replace("FROMIMAGE", "FROMPATH"));

                Assert.Contains("INFO store", scratch.Cim("dbi list").Output);
                // The restore moves each file into C:\charm\db; here the log file charm_log leaves
                // D:\charm_log.ldf for C:\charm\db\charm.ldf.
                Assert.Contains("Adding Move -> MOVE 'charm_log' TO 'C:\\charm\\db\\charm.ldf'", scratch.Cim("dbi install store").Output);
                Assert.Contains("Db Setting system.apikey = FROMIMAGE", scratch.Cim("charmsetting system.apikey").Output);
                Assert.Contains("Unable to find image", scratch.Cim("dbi install missing").Output);

                // With from, the image is read from the path given instead of being looked up by
                // name.
                scratch.Cim("dbi install from " + scratch.Path("elsewhere.charmsqlbak"));
                Assert.Contains("Db Setting system.apikey = FROMPATH", scratch.Cim("charmsetting system.apikey").Output);
            }
        }

        [Fact]
        public void Database_checkers_reach_the_database_match_the_api_key_and_link_the_backup_and_logs_folders()
        {
            using (var scratch = new Scratch())
            {
                scratch.SetUp("server");
                Assert.Contains("Unable to connect:", scratch.Cim("scheck 26").Output);

                scratch.StartSqlServer();
                Assert.Contains("Results: Ran=1 Chg=0 Err=0", scratch.Cim("scheck 26").Output);
                // Checker 27 writes the config's api key, KEY1, into system.apikey the first time
                // and finds nothing to change the second time.
                Assert.Contains("Results: Ran=1 Chg=1 Err=0", scratch.Cim("scheck 27").Output);
                Assert.Contains("Db Setting system.apikey = KEY1", scratch.Cim("charmsetting system.apikey").Output);
                Assert.Contains("Results: Ran=1 Chg=0 Err=0", scratch.Cim("scheck 27").Output);

                scratch.Cim(@"charmsetting system.backup.folder --set 'c:\local\dbbak'");
                // Checker 61 needs the folder named in system.backup.folder to exist before it
                // does anything.
                Assert.Contains("Unable to find backup folder named c:\\local\\dbbak", scratch.Cim("scheck 61").Output);
                Directory.CreateDirectory(scratch.Path(@"c:\local\dbbak"));
                Assert.Contains("Results: Ran=1 Chg=1 Err=0", scratch.Cim("scheck 61").Output);
                Assert.Contains("Results: Ran=1 Chg=0 Err=0", scratch.Cim("scheck 61").Output);
                // The link C:\charm\backup\dbbak points to the setting's value exactly as stored,
                // not to a path inside the scratch folder.
                Assert.Equal(@"c:\local\dbbak", NCode.ReparsePoints.ReparsePointFactory.Provider.GetLink(scratch.Path(@"C:\charm\backup\dbbak")).Target);

                Directory.CreateDirectory(scratch.Path(@"C:\charm\logs"));
                // Checker 62 links the logs folder once C:\charm\logs exists, and then finds
                // nothing more to do.
                Assert.Contains("Results: Ran=1 Chg=1 Err=0", scratch.Cim("scheck 62").Output);
                Assert.Contains("Results: Ran=1 Chg=0 Err=0", scratch.Cim("scheck 62").Output);
            }
        }
    }
}
