using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CharmInstallationManager.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Lays out a store whose backup folder holds one file, with the duplicacy stand-in where
        /// Mono finds C:\charm\cim\duplicacy.exe when the code starts it in c:\charm\backup: it
        /// checks the name in a folder on PATH, then starts the path with its backslashes as folders.
        /// </summary>
        static Scratch BackupStore()
        {
            var scratch = new Scratch();
            scratch.SetUp("server");
            var tools = scratch.Path("tools");
            Directory.CreateDirectory(Path.Combine(tools, "C:/charm/cim"));
            File.Copy(Path.Combine(Scratch.Bin, "duplicacy.exe"), Path.Combine(tools, "C:/charm/cim/duplicacy.exe"));
            // The verbatim string keeps the backslashes, which are ordinary characters on Unix, so
            // this copy is one file lying directly in tools, while the copy above sits three
            // folders down.
            File.Copy(Path.Combine(Scratch.Bin, "duplicacy.exe"), Path.Combine(tools, @"C:\charm\cim\duplicacy.exe"));
            // Both copies must be executable for the program to start them, and WaitForExit makes
            // sure the modes are set before anything runs.
            Process.Start("chmod", $"+x \"{tools}/C:/charm/cim/duplicacy.exe\" \"{tools}/C:\\charm\\cim\\duplicacy.exe\"").WaitForExit();
            scratch.ExtraPath = tools;
            Directory.CreateDirectory(scratch.Path("c:/charm/backup"));
            File.WriteAllText(scratch.Path("c:/charm/backup/sales.txt"), "day one");
            scratch.StartSqlServer();
            return scratch;
        }

        [Fact]
        public void Init_takes_the_clouds_credentials_and_run_backs_the_folder_up()
        {
            using (var scratch = BackupStore())
            {
                // Init has to report RetCode = 0 before any of its results below are worth
                // checking.
                Assert.Contains("RetCode = 0", scratch.Cim("backup init").Output);
                var issued = JObject.Parse(File.ReadAllText(scratch.Path("charmcloud.json")))["Backups"]["KEY1"];
                Assert.Equal((string)issued["BackupMainUrl"], (string)scratch.Config["CharmBackup"]["MainUrl"]);
                Assert.Equal((string)issued["BackupMainPassword"], (string)scratch.Config["CharmBackup"]["MainPassword"]);
                // Init leaves these two marker files in the backup folder.
                Assert.True(File.Exists(scratch.Path(@"C:\charm\backup\.duplicacy\.cimb2")));
                Assert.True(File.Exists(scratch.Path(@"C:\charm\backup\.initstat")));

                Assert.Equal(0, scratch.Cim("backup run").Code);
                // MainUrl is a local folder here, so the first run shows up as revision 1 of the
                // snapshot id charmbackup in it.
                Assert.True(File.Exists(Path.Combine((string)issued["BackupMainUrl"], "snapshots/charmbackup/1")));
                Assert.True(File.Exists(scratch.Path(@"C:\charm\backup\.backupstat")));

                var chunks = Path.Combine((string)issued["BackupMainUrl"], "chunks");
                Directory.Delete(chunks, true);
                // Swapping the chunks folder for a plain file makes duplicacy fail to store
                // chunks, and backup run hands on duplicacy's own code 100 as its exit code.
                File.WriteAllText(chunks, "");
                Assert.Equal(100, scratch.Cim("backup run").Code);

                // Once the storage config is overwritten, the repository can no longer be opened
                // with the issued password, so the failure happens in the initialisation that
                // backup run goes through.
                File.WriteAllText(Path.Combine((string)issued["BackupMainUrl"], "config"), "another password");
                var failing = scratch.Cim("backup run");
                // Here cim exits with 255 and wraps the reason: its output names duplicacy's code
                // 100 as well as the failed initialisation.
                Assert.Equal(255, failing.Code);
                Assert.Contains("Duplicacy returned error code 100", failing.Output);
                Assert.Contains("Unable to initialize duplicacy", failing.Output);
            }
        }

        [Fact]
        public void List_check_restore_and_prune_work_on_the_revisions()
        {
            using (var scratch = BackupStore())
            {
                scratch.Cim("backup run");
                File.WriteAllText(scratch.Path("c:/charm/backup/sales.txt"), "day two");
                // Two runs with a change to sales.txt in between give revisions 1 and 2 for the
                // checks below.
                scratch.Cim("backup run");

                var list = scratch.Cim("backup list --debug").Output;
                Assert.Contains("Snapshot charmbackup revision 1 created at", list);
                Assert.Contains("Snapshot charmbackup revision 2 created at", list);
                Assert.Contains("All chunks referenced by snapshot charmbackup at revision 2 exist", scratch.Cim("backup check --debug").Output);

                // Restoring revision 1 brings back "day one" over the "day two" written before the
                // second run.
                Assert.Equal(0, scratch.Cim("backup restore 1").Code);
                Assert.Equal("day one", File.ReadAllText(scratch.Path("c:/charm/backup/sales.txt")));
                // There is no revision 9, so the restore must fail with a nonzero code.
                Assert.NotEqual(0, scratch.Cim("backup restore 9").Code);

                // Both revisions still reference every chunk, so prune finds nothing to remove.
                Assert.Contains("Prune removed 0 unreferenced chunks", scratch.Cim("backup prune --debug").Output);
            }
        }
    }
}
