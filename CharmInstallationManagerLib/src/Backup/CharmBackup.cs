/*
 * Runs the duplicacy command-line tool from c:\charm\backup, using storage credentials taken from
 * the shared Charm configuration. RunDuplicacy is the one place the tool is started, and the other
 * methods only build argument strings for it. RunBackup calls CheckDuplicacy first, and if the
 * local repository looks incomplete it calls InitializeDuplicacy, which fetches fresh connection
 * data from the cloud service, saves it and runs duplicacy init. Marker files in the backup folder
 * record when the last backup, init and prune decision happened, and later runs read those times
 * to decide what to do.
 */
using Galtefen.Charm.Configuration;
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Client.ClientConfig;
using Galtefen.CharmSysCloud.Dto.WebApp.Account;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CharmInstallationManagerLib.Backup
{
    public static class CharmBackup
    {
        /// <summary>
        /// Shared by all static methods. Duplicacy's stdout lines are logged at Debug and its
        /// stderr lines at Warn.
        /// </summary>
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Starts duplicacy.exe with the global options -log -v -d -background placed before args,
        /// blocks until the process exits and returns its exit code. The same configured
        /// credentials are exported twice, under the DUPLICACY_* names and under the
        /// DUPLICACY_CHARMBACKUP_* names.
        /// </summary>
        public static int RunDuplicacy(string args)
        {
            string outputText = "";

            using var proc = new Process();
            var info = new ProcessStartInfo();

            info.EnvironmentVariables["DUPLICACY_PASSWORD"] = CharmConfigurationService.Shared.Config.CharmBackup.MainPassword;
            info.EnvironmentVariables["DUPLICACY_S3_ID"] = CharmConfigurationService.Shared.Config.CharmBackup.MainId;
            info.EnvironmentVariables["DUPLICACY_S3_SECRET"] = CharmConfigurationService.Shared.Config.CharmBackup.MainSecret;
            info.EnvironmentVariables["DUPLICACY_CHARMBACKUP_PASSWORD"] = CharmConfigurationService.Shared.Config.CharmBackup.MainPassword;
            info.EnvironmentVariables["DUPLICACY_CHARMBACKUP_S3_ID"] = CharmConfigurationService.Shared.Config.CharmBackup.MainId;
            info.EnvironmentVariables["DUPLICACY_CHARMBACKUP_S3_SECRET"] = CharmConfigurationService.Shared.Config.CharmBackup.MainSecret;
            
            info.UseShellExecute = false;
            info.FileName = @"C:\charm\cim\duplicacy.exe";
            info.WorkingDirectory = @"c:\charm\backup";
            info.Arguments = "-log -v -d -background   " + args;
            // StartInfo holds the same object, so the redirect flags set on the next two lines
            // still apply when Start runs.
            proc.StartInfo = info;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            // Blank lines are skipped, and so is the null that marks the end of the stream. Both
            // handlers append to the same local text, in the order lines arrive.
            proc.OutputDataReceived += (sender, eventArgs) =>
            {
                if (!string.IsNullOrWhiteSpace(eventArgs.Data))
                {
                    _logger.Debug(eventArgs.Data);
                    outputText += eventArgs.Data + "\n";
                }
            };
            proc.ErrorDataReceived += (sender, eventArgs) =>
            {
                if (!string.IsNullOrWhiteSpace(eventArgs.Data))
                {
                    _logger.Warn(eventArgs.Data);
                    outputText += eventArgs.Data + "\n";
                }
            };

            proc.EnableRaisingEvents = true;

            outputText += "duplicacy_args: " + args + "\n";
            outputText += "apikey: " + CharmConfigurationService.Shared.Config.ApiKey + "\n";
            outputText += "url: " + CharmConfigurationService.Shared.Config.CharmBackup.MainUrl + "\n";
            
            proc.Start();
            // Asynchronous reads can only begin after Start. Without them the redirected pipes
            // could fill up and stall the child process.
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();

            // Polls every 500 ms with no timeout, so the caller waits for as long as the tool
            // runs.
            while (!proc.HasExited)
            {
                Thread.Sleep(500);
            }

            _logger.Info($"RetCode = {proc.ExitCode}");
            outputText += $"duplicacy_retcode: {proc.ExitCode}";



            return proc.ExitCode;
        }

        public const string RepoVersionStatFile = @"C:\charm\backup\.duplicacy\.cimb2";
        /// <summary>
        /// Its last-write time marks the last successful init. RunBackup reads it so it does not
        /// re-initialise again within 48 hours.
        /// </summary>
        public const string RepoInitStatFile = @"C:\charm\backup\.initstat";

        /// <summary>
        /// Returns true only when the .duplicacy folder and the .cimb2 marker exist and the
        /// configuration has a non-blank storage URL and id. The secret and the password are not
        /// checked.
        /// </summary>
        public static bool CheckDuplicacy()
        {
            if (!Directory.Exists(@"c:\charm\backup\.duplicacy"))
            {
                _logger.Warn("Duplicacy folder missing");
                return false;
            }

            if (!File.Exists(RepoVersionStatFile))
            {
                _logger.Warn(".cimb2 folder missing");
                return false;
            }

            var config = CharmConfigurationService.Shared.Config?.CharmBackup;
            if (config == null)
                return false;

            if (string.IsNullOrWhiteSpace(config.MainUrl))
                return false;            
            if (string.IsNullOrWhiteSpace(config.MainId))
                return false;            

            return true;
        }

        /// <summary>
        /// Deletes .duplicacy, then blocks on the cloud call for connection data and saves it into
        /// the shared configuration. Saving must happen before init, because RunDuplicacy reads the
        /// credentials from that configuration. Returns false only when init exits non-zero;
        /// exceptions from the cloud call or the file writes propagate to the caller.
        /// </summary>
        public static bool InitializeDuplicacy()
        {
            if (Directory.Exists(@"C:\charm\backup\.duplicacy"))
            {
                // Always delete the folder, if we are running this something is wrong with this install and it 
                // should be wiped out. 
                _logger.Info("Deleting current .duplicacy folder");
                Directory.Delete(@"C:\charm\backup\.duplicacy", true);
            }

            _logger.Info("Getting provisioning data.");
            var sysCloudClient = new CharmSysCloudClient(new CharmConfigProvider());
            var connModel = sysCloudClient.GetCharmBackupInfo().Result;

            var config = CharmConfigurationService.Shared.Config.CharmBackup;
            config.MainId = connModel.BackupMainId;
            config.MainSecret = connModel.BackupMainSecret;
            config.MainPassword = connModel.BackupMainPassword;
            config.MainUrl = connModel.BackupMainUrl;

            CharmConfigurationService.Shared.Save();

            string url = config.MainUrl;
            // The URL is the one just saved, so init targets the storage returned by the cloud
            // call.
            int ret = RunDuplicacy("init -e charmbackup " + url);

            if (ret != 0)
            {
                _logger.Error($"Duplicacy returned error code {ret}");
                return false;
            }

            File.WriteAllText(RepoVersionStatFile, System.DateTime.Now.ToString());
            File.WriteAllText(RepoInitStatFile, System.DateTime.Now.ToString());
            return true;
        }

        public static int RunPrune()
        {
            return RunDuplicacy("prune");
        }

        public static int RunRestore(string rev)
        {
            return RunDuplicacy(@"restore -r " + rev + @" --overwrite --stats");
        }
        
        public static int RunList()
        {
            return RunDuplicacy("list");
        }

        /// <summary>
        /// Runs one backup cycle. It makes sure the repository exists, applies two junction state
        /// checkers, runs the backup, then updates the markers that control re-init and prune
        /// timing.
        /// </summary>
        public static int RunBackup()
        {
            // Used when there is no success marker. A 1990 date always counts as more than 48
            // hours ago.
            DateTime lastbackup = new DateTime(1990, 1, 1);
            if (File.Exists(@"C:\charm\backup\.backupstat"))
            {
                lastbackup = File.GetLastWriteTime(@"C:\charm\backup\.backupstat");
            }
            _logger.Info($"Last Successfull Backup {lastbackup}");

            // A repository that cannot be initialised stops the backup with -1. Every other
            // outcome below returns duplicacy's backup exit code.
            if (!CheckDuplicacy())
            {
                _logger.Warn("Duplicacy check failed, attempting to initialize");
                if (!InitializeDuplicacy())
                {
                    _logger.Error("Unable to initialize duplicacy");
                    return -1;
                }
            }

            // Each checker runs with testOnly false and is waited on synchronously. A failure is
            // only logged.
            try
            {
                _logger.Info("Checking dbbak");
                new StateCheckers.CharmBackup.CharmBackupJunctionToBackupLocationCreatedInCharmBack().CheckState(false).Wait();
                _logger.Info("Done");
            }catch(Exception ex)
            {
                _logger.Warn(ex, "State checker for dbbak failed, but still backing up. ");
            }

            try
            {
                _logger.Info("Checking logs");
                new StateCheckers.CharmBackup.CharmBackupJunctionToLogsLocation().CheckState(false).Wait();
                _logger.Info("Done");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "State checker for logs failed, but still backing up. ");
            }

            var result = RunDuplicacy("backup");

            bool fTryPrune = false;
            if (result == 0)
            {
                File.WriteAllText(@"C:\charm\backup\.backupstat", System.DateTime.Now.ToString());
            }else
            if(result == 100)
            {
                // Exit code 100 leads to a re-init only when both the last success and the last
                // init are more than 48 hours old. Example: success 60 h ago and init 72 h ago, so
                // InitializeDuplicacy runs; with init 10 h ago it is skipped. The re-init's result
                // is ignored, and the backup is not retried.
                bool fNeedsInit = false;
                if (DateTime.Now.Subtract(lastbackup).TotalHours > 48)
                {
                    // With no init marker, this default of two years back always counts as older
                    // than 48 hours.
                    DateTime lastInit = DateTime.Now.AddYears(-2);
                    if (File.Exists(RepoInitStatFile))
                    {
                        lastInit = File.GetLastWriteTime(RepoInitStatFile);
                    }
                    _logger.Info($"Last Init Run {lastInit}");
                    if (lastInit < DateTime.Now.AddHours(-48))
                    {
                        fNeedsInit = true;
                    }
                    
                    if (fNeedsInit)
                    {
                        InitializeDuplicacy();
                    }                    
                }
            }

            // If the last prune is more than 24 hours old, pruning qualifies only from 01:00 to
            // 06:59; if it is more than 48 hours old, it qualifies at any hour. Example: last
            // prune 30 h ago qualifies at 03:15 but not at 14:00, while 50 h ago qualifies at
            // 14:00. An unreadable marker keeps the two-year default.
            DateTime lastprune = DateTime.Now.AddYears(-2);
            try
            {
                if (File.Exists(@"C:\charm\backup\.prunerun"))
                {
                    lastprune = File.GetLastWriteTime(@"C:\charm\backup\.prunerun");
                }
            }catch { }

            if (lastprune < DateTime.Now.AddHours(-24))
            {
                if (DateTime.Now.Hour >= 1)
                    if (DateTime.Now.Hour <= 6)
                        fTryPrune = true;
            }
            if(lastprune < DateTime.Now.AddHours(-48))
            {
                fTryPrune = true;
            }
            if (fTryPrune)
            {
                File.WriteAllText(@"C:\charm\backup\.prunerun", System.DateTime.Now.ToString());
            }

            return result;
        }
    }
}
