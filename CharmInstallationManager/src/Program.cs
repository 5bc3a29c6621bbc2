/*
 * Entry point of the command-line tool: it parses the arguments, then walks a fixed sequence of
 * command checks, each of which either returns an exit code or falls through to the next. Commands
 * that need no settings run before any settings are loaded, and the settings commands and server
 * info run before the validity check that guards everything after it. The shared SettingsManager
 * decides whether the machine is treated as a server or a client, which selects the state checks,
 * folder syncing and download behaviour. A run that matches no returning branch ends with 0.
 */
using CharmInstallationManagerLib;
using CharmInstallationManagerLib.Backup;
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.Helpers.InstallFolderSyncer;
using CharmInstallationManagerLib.Installation;
using CharmInstallationManagerLib.Installation.Server;
using CharmInstallationManagerLib.Installation.Salt;
using CharmInstallationManagerLib.StateCheckers.Shared;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Galtefen.Charm.Configuration;
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Client.ClientConfig;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NLog;

namespace CharmInstallationManager
{
    public static class Program
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The prep, scheck and check commands all log their totals through this one line.
        /// </summary>
        private static void LogResults(StateCheckerRunResultTotals results)
        {
            _logger.Info($"Results: Ran={results.Total} Chg={results.Changed} Err={results.Errored}");
        }

        /// <summary>
        /// Runs the async entry on the thread pool and blocks for it; GetAwaiter().GetResult()
        /// rethrows the original exception rather than an AggregateException, and the returned int
        /// becomes the process exit code.
        /// </summary>
        static int Main(string[] argv) => Task.Run(() => AsyncMain(argv)).GetAwaiter().GetResult();

        static async Task<int> AsyncMain(string[] argv)
        {
            // Runs before anything below reads settings or configuration.
            ConfigMigrator.Migrate();
            _logger.Info("Startup - CIM - V{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            var args = new MainArgs(argv, exit: true); // currently everything is fail fast, set exit to false if we need to handle errors
            
            // --debug widens only the console output: rules whose first target is named
            // coloredConsole get Trace through Error enabled, and ReconfigExistingLoggers makes
            // loggers that already exist, such as the static _logger, pick up the change.
            if (args.OptDebug)
            {
                foreach (var rule in NLog.LogManager.Configuration.LoggingRules)
                {
                    if (rule.Targets.First().Name == "coloredConsole")
                    {
                        rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Error);
                    }
                }
                NLog.LogManager.ReconfigExistingLoggers();
            }

            // With apikey or secret plus --set, argv carries the value in clear text, so the whole
            // argument line is replaced before logging.
            var argstring = (args.CmdApiKey || args.CmdSecret) && args.OptSet ? "(value hidden)" : string.Join(" ", argv);
            _logger.Debug("  args: " + argstring);

            // dotnet and selfupdate are handled before SettingsManager is created, so they run
            // even when settings are missing or invalid.
            if (args.CmdDotNet) // just for extra reporting
            {
                Get45PlusFromRegistry();
                return 0;
            }

            if (args.CmdSelfUpdate)
            {
                SelfUpdate.CheckForUpdate(args.ValChannel ?? "release");
                return 0;
            }

            // A machine without an identifier gets a new random GUID, before any command that may
            // read it.
            var sm = new SettingsManager();
            if (sm.ComputerGuid == Guid.Empty)
            {
                _logger.Info("Setting computer guid");
                sm.ComputerGuid = Guid.NewGuid();
            }

            // apikey, installtype and secret come before the IsValid check so that incomplete
            // settings can still be filled in; OptSet tells each call whether VALUE should be
            // written.
            if (args.CmdApiKey)
            {
                sm.CmdApiKey(args.OptSet, args.ValValue);
                return 0;
            }

            if (args.CmdInstallType)
            {
                sm.CmdInstallType(args.OptSet, args.ValValue);
                return 0;
            }

            if (args.CmdSecret)
            {
                sm.CmdSecret(args.OptSet, args.ValValue);
            }

            // info server also runs ahead of the validity check; a lookup that reports Errored is
            // logged with its ErrorMessage.
            if (args.CmdInfo && args.CmdServer)
            {
                var serverversioninfo = new ServerVersionProvider().GetInfo().Result;
                if (!serverversioninfo.Errored)
                {
                    _logger.Info($"Server version = {serverversioninfo.Version}");
                }
                else
                {
                    _logger.Info($"Error retreiving server version: {serverversioninfo.ErrorMessage}");
                }
            }

            // Every command below needs valid settings, and 99 is the exit code that says they are
            // not.
            if (!sm.IsValid()) { return 99; }

            // Within cloud, checkreg and changesecret return directly, while register and
            // unregister fall through to the later checks, which match nothing further and end
            // with 0.
            if (args.CmdCloud)
            {
                var cloudclient = new CharmSysCloudClient(new CharmConfigProvider());
                var configService = CharmConfigurationService.Shared;

                if (args.CmdRegister)
                {
                    _logger.Info("Registering to cloud");
                     
                    var saltinfo = new SaltInstalltionProvider().GetInfo().Result;
                    // The ID sent for registration comes from the configuration first, otherwise
                    // from the salt ID after its last dot, and stays empty when neither exists.
                    // Example: site.pc01 gives pc01, while an ID with no dot is kept whole,
                    // because LastIndexOf returns -1 and the substring starts at 0.
                    var computerId = ""; 
                    if (!string.IsNullOrWhiteSpace(configService.Config.ComputerId))
                    {
                        computerId = configService.Config.ComputerId;
                    }
                    else if (!string.IsNullOrWhiteSpace(saltinfo?.SaltId))
                    {
                        try
                        {
                            computerId = saltinfo.SaltId.Substring(saltinfo.SaltId.LastIndexOf('.') + 1);
                        }
                        catch (Exception e)
                        {
                            _logger.Info("Exception when pulling salt name {0}", e.Message);
                        }
                    }
                    try
                    {
                        var result = new RegistrationHelper().Register(computerId).Result;
                        _logger.Info($" Registration Result = {result}");
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error when registering");
                    }
                }

                if (args.CmdCheckReg)
                {
                    var regresult = cloudclient.CheckRegistration().Result;
                    _logger.Info($" Registration valid -> {regresult.Message}");
                    return 0;
                }

                if (args.CmdChangeSecret)
                {
                    try
                    {
                        var result = new RegistrationHelper().ChangeSecret().Result;
                        _logger.Info("  Result = " + result);
                        return 0;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error when changing secret.");
                        return -1;
                    }
                }

                // When unregistering fails without --force, 0 is returned and the local secret is
                // kept; with --force, or after success, the stored cloud secret is cleared and the
                // configuration saved.
                if (args.CmdUnregister)
                {
                    try
                    {
                        var result = cloudclient.UnRegisterComputer().Result;
                        _logger.Info($"  Unregister result => {result.Message}");
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e.Message);
                        if (!args.OptForce)
                        {
                            return 0;
                        }
                    }

                    configService.Config.CharmCloud.Secret = "";
                    configService.Save();
                }
            }

            StateCheckerRunner.Initialize(); // this just allows the state checkers to pass in their flow checkers via debugger

            if (args.CmdPrep)
            {
                // prep runs the checkers for the stage before prerequisites are installed. The
                // settings decide between the server and client sets, and --test is passed through
                // unchanged.
                LogResults(new StateCheckerRunner().RunStateCheckers(sm.IsServer() ? CharmInstallationType.Server : CharmInstallationType.Client, StateCheckRunTime.BeforePrerequisiesInstalled, args.OptTest).Result);
                return 0;
            }

            // scheck runs one checker, picked by the number given on the command line.
            if (args.CmdSCheck)
            {
                LogResults(new StateCheckerRunner().RunStateChecker(args.ValNumber).Result);
                return 0;
            }

            // The backup check line also sets the check key, so it is excluded here and reaches
            // the backup branch instead. The stage defaults to before prerequisites and is
            // overridden by prereq, all or realtime; a single usage line sets only one of these,
            // and check prep never arrives here because the prep branch returned above.
            if (args.CmdCheck && !args.CmdBackup)
            {
                var runner = new StateCheckerRunner();
                var cit = sm.IsServer() ? CharmInstallationType.Server : CharmInstallationType.Client;
                var srt = StateCheckRunTime.BeforePrerequisiesInstalled;
                if (args.CmdPrereq) { srt = StateCheckRunTime.PrerequisitesInstalled; }
                if (args.CmdAll) { srt = StateCheckRunTime.AllUpToCharmInstalled; }
                if (args.CmdRealtime) { srt = StateCheckRunTime.Realtime; }

                LogResults(runner.RunStateCheckers(cit, srt, args.OptTest).Result);
                return 0;
            }

            // Passes the key, the --set flag and VALUE to the database helper, and Wait blocks
            // until the async call completes.
            if (args.CmdCharmSetting)
            {
                CharmDatabaseHelper.CmdDbSetting(args.ValKey, args.OptSet, args.ValValue).Wait();
                return 0;
            }

            // dbi list sets the same list key as backup list, so list is tested only inside this
            // dbi branch.
            if (args.CmdDbInstall)
            {
                var dbhelper = new DatabaseInstallationService();
                if (args.CmdList)
                {
                    dbhelper.CmdList();
                    return 0;
                }

                // Both dbi install forms go through CmdRestore; the from form names the image by
                // its path, the other by its name in the prereq folder.
                if (args.CmdDbInstall)
                {
                    dbhelper.CmdRestore(args.ValDbName, args.ValDbPath).Wait();
                    return 0;
                }
            }

            // On a server, the install folder is synced before the version info is gathered. Any
            // exception from the sync or from ProcessCurrentOrUpgrade becomes exit code 9.
            if (args.CmdCurrent || args.CmdUpgrade)
            {
                try
                {
                    if (sm.IsServer())
                    {
                        await InstallFolderSyncService.SyncIt();
                    }

                    return await ProcessCurrentOrUpgrade(args);
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                    return 9;
                }
            }

            if (args.CmdInstall && args.CmdSalt)
            {
                var computerid = CharmConfigurationService.Shared.Config.ComputerId; 
                // Only letters, digits, '.', '-' and '_' are kept before the ID goes into the
                // installer's command line. For example, pc 01;x becomes pc01x, and a missing ID
                // gives an empty minion name.
                var safeComputerId = new string((computerid ?? "").Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_').ToArray());
                if (File.Exists(@"C:\charm\prereq\salt-minion-x64.exe"))
                {
                    //start the process and pass in parameters to it
                    var p = Process.Start
                        (@"C:\charm\prereq\salt-minion-x64.exe", $"/S /master=saltmaster.example /minion-name={safeComputerId}");
                    _logger.Info("Started process, waiting...");
                    // Polls once a second, so the command does not end while the silent installer
                    // is still running.
                    while (!p.HasExited)
                    { 
                        Thread.Sleep(1000); 
                    }
                }
                else
                {
                    _logger.Error($"Can't find installer");
                }
            }

            // download acts only on a server; on a client it does nothing, and the run ends with
            // 0.
            if (args.CmdDownload && sm.IsServer())
            {
                await InstallFolderSyncService.SyncIt();
            }

            // init and check do not return, so those runs end with 0, while run, list, prune and
            // restore return the backup helper's exit code. A single usage line sets only one of
            // these words.
            if (args.CmdBackup)
            {
                if (args.CmdInit)
                {
                    CharmBackup.InitializeDuplicacy();
                }

                if (args.CmdCheck)
                {
                    CharmBackup.RunDuplicacy("check");
                }
                
                if (args.CmdRun)
                {
                    return CharmBackup.RunBackup();
                }
                
                if (args.CmdList)
                {
                    return CharmBackup.RunList();
                }
                
                if (args.CmdPrune)
                {
                    return CharmBackup.RunPrune();
                }

                if (args.CmdRestore)
                {
                    return CharmBackup.RunRestore(args.ValRev);
                }
            }

            return 0;
        }

        /// <summary>
        /// Gathers the current and available version info and logs it; for upgrade, it also
        /// installs when an upgrade is due and allowed. The exit code is 0 when nothing is needed
        /// or no info exists, 1 when an upgrade is due, 2 when one ran but the installed version
        /// differs from the ready one, and 3 when they match. The installation report is sent on
        /// every path.
        /// </summary>
        static async Task<int> ProcessCurrentOrUpgrade(MainArgs args)
        {
            string currentVersion = "none";
            string readyVersion = "none";
            string currentType = "none";
            string reqType = "none";
            var upgradeRan = false;
            
            CharmServerRdpEnabledStateChecker.CheckIt(false);

            var retcode = 0;
            var info = new CurrentInstallationInfoProvider().GetCurrentInstallationInfo().Result;
            if (info != null)
            {
                currentVersion = info.InstalledVersion;
                currentType = info.InstalledType;
                reqType = info.RequiredInstallationType;
                readyVersion = info.AvailableVersion;

                _logger.Info("Available Version Info");
                _logger.Info("----------------------------------------------");
                _logger.Info($"Version                : {info.AvailableVersion}");
                _logger.Info($"Location               : {info.AvailableSetupExeLocation}");
                _logger.Info($"Is Local               : {info.AvailableIsLocal}");
                _logger.Info($"Good To Install        : {info.AvailableIsGoodToGo}");
                _logger.Info($"Message                : {info.AvailableMessage}");

                _logger.Info("Current Version Info");
                _logger.Info("----------------------------------------------");
                _logger.Info($"Installed              : {info.Installed}");
                _logger.Info($"Installed Version      : {info.InstalledVersion}");
                _logger.Info($"Installed Setup Type   : {info.InstalledType}");
                _logger.Info($"Installed Location     : {info.InstalledLocation}");

                _logger.Info("");
                _logger.Info("Other Info");
                _logger.Info("----------------------------------------------");
                _logger.Info($"Required Install Type  : {info.RequiredInstallationType}");
                _logger.Info($"Salt Id                : {info.SaltId}");

                _logger.Info("");
                _logger.Info($"Upgrade Needed         : {info.ShouldUpgrade}");
                _logger.Info("");

                // With current alone, this 1 is the final code and signals that an upgrade is
                // waiting.
                if (info.ShouldUpgrade)
                {
                    retcode = 1;
                }

                if (args.CmdUpgrade)
                {
                    // An install happens only when an upgrade is due and the available setup is
                    // marked good to go; otherwise retcode stays at 0 or 1.
                    if (info.ShouldUpgrade && info.AvailableIsGoodToGo)
                    {
                        // The server flag is true only when the required type is exactly the
                        // lowercase string server.
                        new CharmInstaller().InstallFrom(info.AvailableSetupExeLocation, info.RequiredInstallationType == "server", info.AvailableIsLocal).Wait();
                        upgradeRan = true;
                    }

                    bool? upgradeSuccessful = null;
                    if (upgradeRan)
                    {
                        // this is just to give a status after the upgrade, this UgradeSuccessful flag is not used for anything else downstream.
                        var newInstalledVersion = new CurrentInstallationInfoProvider().GetCurrentInstallationInfo().Result.InstalledVersion;
                        // The installed version is read again after installing and compared with
                        // the ready version. Example: ready 5.2 and installed 5.2 give 3, while an
                        // install still at 5.1 gives 2.
                        upgradeSuccessful = (newInstalledVersion == readyVersion);
                        retcode = upgradeSuccessful ?? false ? 3 : 2;
                    }

                    _logger.Info($"UPGRADE-CHECK CV={currentVersion}/{currentType} RV={readyVersion}/{reqType} UPGRADED={upgradeRan} SUCCESS={upgradeSuccessful}");
                }
            }
            else
            {
                _logger.Info("No Version Information Available");
            }

            // Runs whether or not info was found, after any upgrade, and blocks until the report
            // finishes.
            SystemInstallationReporter.Report().Wait();

            return retcode;
        }


        /// <summary>
        /// Reads the Release value under HKLM through the 32-bit registry view and prints the
        /// matching version to the console rather than the log. A missing key or value prints the
        /// not-detected line instead.
        /// </summary>
        static void Get45PlusFromRegistry()
        {
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subkey))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    Console.WriteLine(".NET Framework Version: " + CheckFor45PlusVersion((int)ndpKey.GetValue("Release")));
                }
                else
                {
                    Console.WriteLine(".NET Framework Version 4.5 or later is not detected.");
                }
            }
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest, so the first one the key reaches wins. For
        /// example, 461900 passes 461814 and returns 4.7.2, and any key below 378389 gets the final
        /// message.
        /// </summary>
        static string CheckFor45PlusVersion(int releaseKey)
        {
            if (releaseKey >= 528040)
                return "4.8.0 or later";
            if (releaseKey >= 461814)
                return "4.7.2";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";

            return "No 4.5 or later version detected";
        }
    }
}
