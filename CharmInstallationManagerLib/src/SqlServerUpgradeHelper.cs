/*
 * Checks whether the local SQL Server instance named charm can move from the 2014 release through
 * Service Pack 3 to the 2022 release, then downloads and runs the installers. Version state comes
 * from the server's ProductVersion string. The Check methods combine that state with an MD5 test
 * of the installer in the shared folder. The Install methods need a passing check before they stop
 * the service, run the installer as a child process and restart the service only on exit code 0.
 * Every step blocks the calling thread until its query, service call or process finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CharmInstallationManagerLib.Helpers;
using NLog;

namespace CharmInstallationManagerLib;

public static class SqlServerUpgradeHelper
{
    /// <summary>
    /// Every installer path and hash check resolves against this folder. The download tool's --dir
    /// argument and the 2022 extraction path in Install2022 spell the same folder out literally, so
    /// moving it means changing those strings too.
    /// </summary>
    private const string _installerFolder = "C:\\charm\\prereq";

    public static bool DownloadRequired2022UpgradeFiles()
    {
        // The result is not used here; the call only writes the current version, the SP3 state and
        // the installer hash to the log before the download starts.
        Check2022();

        _logger.Info("Downloading SQL Server 2022");
        // If a file with the expected hash already exists, DownloadFileFromUrl returns true
        // without starting a download.
        var downloadFileResult = DownloadFileFromUrl(
            "https://releases.example/prereq/sql_server_2022_x64.exe",
            "sql_server_2022_x64.exe",
            "44497E90745A3636EA10FC1E25A25E34");

        _logger.Info($"DownloadRequiredSp3UpgradeFiles result = {downloadFileResult}");
        return downloadFileResult;
    }

    /// <summary>
    /// Returns true only when SQL 2014 is present, SP3 or later is applied, and the installer file
    /// exists with the expected MD5. The checks run in that order and stop at the first failure.
    /// With silent set, every message, errors included, is logged at Debug.
    /// </summary>
    public static bool Check2022(bool silent = false)
    {
        var sql2014 = Sql2014Installed();

        var sp3 = Sp3Installed();

        _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
            $"Current SQL Version installed = {GetInstalledSqlVersion()}");

        _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
            $"Sql2014 Installed = {sql2014}");

        _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
            $"Sp3 installed = {sp3}");

        if (!sql2014)
        {
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Error,
                "SQL 2014 is not installed.  2022 cannot be installed");
            return false;
        }

        if (!sp3)
        {
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Error,
                "SQL 2014 SP3 is not installed.  2022 cannot be installed");
            return false;
        }

        const string filename = "sql_server_2022_x64.exe";
        var md5 = "";

        if (File.Exists(Path.Combine(_installerFolder, filename)))
        {
            // The whole file is hashed, so a partly downloaded file gives a different hash and
            // lands in the corrupt branch.
            using (var md5Instance = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(Path.Combine(_installerFolder, filename)))
                {
                    md5 = CharmInstallationManagerLib.Helpers.InstallFolderSyncer.InstallFolderSyncService
                          .ToHex(md5Instance.ComputeHash(stream), true);
                }
            }

            _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
                $"Calculated MD5 = {md5} ");
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
                $"Expected MD5 = 44497E90745A3636EA10FC1E25A25E34");

            // This is an exact, case-sensitive comparison, so the hex from ToHex must use the same
            // letter case as the constant.
            if (md5 == "44497E90745A3636EA10FC1E25A25E34")
            {
                _logger.Log(silent ? LogLevel.Debug : LogLevel.Info, "Installer exists and is ready to go");
            }
            else
            {
                _logger.Log(silent ? LogLevel.Debug : LogLevel.Error,
                    "Installer is corrupt or needs to be resumed.");
                return false;
            }
        }
        else
        {
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Error, "Installer does not exist");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Check2022 itself requires the installer to be present and verified. The download step here
    /// therefore only re-verifies that file by hash before the service is stopped.
    /// </summary>
    public static bool Install2022()
    {
        if (!Check2022()) return false;

        if (!DownloadRequired2022UpgradeFiles()) return false;

        // service must be stopped
        CharmController.StopAndKillService().Wait();

        using var process = new Process();
        // Runs setup unattended as an upgrade of the instance named charm, with /x pointing at a
        // subfolder of the installer folder.
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            FileName = Path.Combine(_installerFolder, "sql_server_2022_x64.exe"),
            Arguments =
                " /Q /IAcceptSQLServerLicenseTerms /Action=Upgrade /InstanceName=charm "
                + "/x:c:\\charm\\prereq\\sql2022files"
        };

        _logger.Debug($"Going to run {startInfo.FileName} {startInfo.Arguments}");

        _logger.Info("Starting installer");

        process.StartInfo = startInfo;
        // These flags take effect even though they are set after the assignment above, because
        // process.StartInfo holds the same object. Both must be true before Start for
        // BeginOutputReadLine and BeginErrorReadLine to work.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // Output lines arrive on callback threads. Blank lines are dropped, stdout goes to Debug
        // and stderr goes to Warn.
        process.OutputDataReceived += (sender, eventArgs) =>
        {
            if (!String.IsNullOrWhiteSpace(eventArgs.Data))
                _logger.Debug(eventArgs.Data);
        };
        process.ErrorDataReceived += (sender, eventArgs) =>
        {
            if (!String.IsNullOrWhiteSpace(eventArgs.Data))
                _logger.Warn(eventArgs.Data);
        };
        process.EnableRaisingEvents = true;

        _logger.Info("Starting SQL 2022 Installer");
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        // Polls every 500 ms; ExitCode may only be read after the process has exited.
        while (!process.HasExited)
        {
            Thread.Sleep(500);
        }

        _logger.Info($"RetCode = {process.ExitCode}");

        // On a nonzero exit the service is left stopped, and the caller only sees false.
        if (process.ExitCode == 0)
        {
            CharmController.StartService().Wait();
        }

        return process.ExitCode == 0;
    }

    /// <summary>
    /// Works out which downloads the current state needs. SQL 2014 without SP3 needs both files,
    /// SQL 2014 with SP3 needs only the 2022 installer, and any other version needs none and
    /// returns true. For example, 12.0.5000.0 gives needsSp3 = true and needsSql2022 = true.
    /// </summary>
    public static bool DownloadAllRequiredSqlUpgradeFiles()
    {
        var sql2014 = Sql2014Installed();

        var sp3 = Sp3Installed();

        _logger.Info($"Current SQL Version installed = {GetInstalledSqlVersion()}");

        _logger.Info($"Sql2014 Installed = {sql2014}");

        _logger.Info($"Sp3 installed = {sp3}");

        var needsSp3 =
            sql2014
            && !sp3;

        var needsSql2022 = sql2014;

        _logger.Info($"needs sp3 = {needsSp3} / needs sql2022 = {needsSql2022}");

        var resultCode = true;
        if (needsSp3) resultCode = DownloadRequiredSp3UpgradeFiles();
        // The && short-circuits, so a failed SP3 download skips the 2022 download and the method
        // reports failure.
        if (needsSql2022) resultCode = resultCode && DownloadRequired2022UpgradeFiles();

        if (resultCode)
        {
            _logger.Info("All files downloaded successfully");
            return true;
        }
        
        _logger.Error("Some files failed to download");
        return false;
    }

    /// <summary>
    /// Downloads the SP3 installer whatever the installed version; the two flags are only logged.
    /// </summary>
    public static bool DownloadRequiredSp3UpgradeFiles()
    {
        var sql2014 = Sql2014Installed();

        var sp3 = Sp3Installed();

        _logger.Info($"Sql2014 Installed = {sql2014}");

        _logger.Info($"Sp3 installed = {sp3}");


        _logger.Info("Downloading Started");
        var result = DownloadFileFromUrl(
            "https://releases.example/prereq/SQLServer2014SP3-KB4022619-x64-ENU.exe", "sql2014sp3.exe",
            "3C9120682ABEE0A7D6642CD88502C13D");
        _logger.Info($"Result = {result}");

        return result;
    }

    /// <summary>
    /// Returns true only when SQL 2014 is present, SP3 is not yet applied and the SP3 installer
    /// exists with the expected hash. True therefore means SP3 is still needed and can be installed
    /// now, and an already patched server returns false.
    /// </summary>
    public static bool CheckSp3(bool silent = false)
    {
        var sql2014 = Sql2014Installed();
        var sp3 = Sp3Installed();

        _logger.Log(silent ? LogLevel.Debug : LogLevel.Info, $"Sql2014 Installed = {sql2014}");
        _logger.Log(silent ? LogLevel.Debug : LogLevel.Info, $"Sp3 installed = {sp3}");

        if (!sql2014)
        {
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Error,
                "SQL 2014 is not installed.  SP3 cannot be installed");
            return false;
        }

        if (sp3)
        {
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Error, "SQL 2014 SP3 is already installed");
            return false;
        }

        const string filename = "sql2014sp3.exe";
        var md5 = "";

        if (File.Exists(Path.Combine(_installerFolder, filename)))
        {
            using (var md5Instance = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(Path.Combine(_installerFolder, filename)))
                {
                    md5 = CharmInstallationManagerLib.Helpers.InstallFolderSyncer.InstallFolderSyncService
                              .ToHex(md5Instance.ComputeHash(stream), true);
                }
            }

            _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
                $"Calculated MD5 = {md5} ");
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Info,
                $"Expected MD5 = 3C9120682ABEE0A7D6642CD88502C13D");

            if (md5 == "3C9120682ABEE0A7D6642CD88502C13D")
            {
                _logger.Log(silent ? LogLevel.Debug : LogLevel.Info, "Installer exists and is ready to go");
            }
            else
            {
                _logger.Log(silent ? LogLevel.Debug : LogLevel.Error,
                    "Installer is corrupt or needs to be resumed.");
                return false;
            }
        }
        else
        {
            _logger.Log(silent ? LogLevel.Debug : LogLevel.Error, "Installer does not exist");
            return false;
        }

        _logger.Log(silent ? LogLevel.Debug : LogLevel.Info, "Install pre-checks completed, ready to install");
        return true;
    }

    public static bool InstallSp3()
    {
        // CheckSp3 must pass and no download happens here, so the installer must already be in
        // place and verified.
        if (!CheckSp3()) return false;

        // service must be stopped
        CharmController.StopAndKillService().Wait();

        using var process = new Process();
        // Patches the instance named charm quietly. Stdout is logged at Info here, whereas
        // Install2022 logs it at Debug.
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            FileName = Path.Combine(_installerFolder, "sql2014sp3.exe"),
            Arguments = $"/QUIET /IAcceptSQLServerLicenseTerms /Action=Patch /InstanceName=charm"
        };
        process.StartInfo = startInfo;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        process.OutputDataReceived += (sender, eventArgs) =>
        {
            if (!String.IsNullOrWhiteSpace(eventArgs.Data))
                _logger.Info(eventArgs.Data);
        };
        process.ErrorDataReceived += (sender, eventArgs) =>
        {
            if (!String.IsNullOrWhiteSpace(eventArgs.Data))
                _logger.Warn(eventArgs.Data);
        };
        process.EnableRaisingEvents = true;
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        while (!process.HasExited)
        {
            Thread.Sleep(500);
        }

        _logger.Info($"RetCode = {process.ExitCode}");

        if (process.ExitCode == 0)
        {
            CharmController.StartService().Wait();
        }

        return process.ExitCode == 0;
    }

    /// <summary>
    /// A ProductVersion string beginning with 12 counts as SQL 2014.
    /// </summary>
    public static bool Sql2014Installed()
    {
        if (GetInstalledSqlVersion().StartsWith("12")) return true;
        return false;
    }

    /// <summary>
    /// Takes the third dot-separated part of ProductVersion as the build number. For example,
    /// 12.0.6024.0 gives 6024 and returns true, while 12.0.5000.0 gives 5000 and returns false. A
    /// string with fewer than three parts or a non-numeric build returns false. The major version
    /// is not checked here.
    /// </summary>
    public static bool Sp3Installed()
    {
        var parts = GetInstalledSqlVersion().Split('.');

        if (parts.Length > 2 && Int32.TryParse(parts[2], out var minor))
        {
            if (minor >= 6024) return true;
        }

        return false;
    }

    /// <summary>
    /// Queries the master database synchronously by blocking on the task's Result, so a query
    /// failure surfaces as an exception in every caller. StoreCloudReportingHelper catches it per
    /// field.
    /// </summary>
    public static string GetInstalledSqlVersion()
    {
        return CharmDatabaseHelper.ExecuteScalarMaster("SELECT SERVERPROPERTY('ProductVersion')")
            .Result.ToString();
    }

    /// <summary>
    /// Returns true when the file in the installer folder ends up with the expected MD5. An
    /// existing matching file is accepted without a download; otherwise the download tool runs and
    /// the file is hashed again. A nonzero tool exit code, or a missing file after the run, returns
    /// false.
    /// </summary>
    public static bool DownloadFileFromUrl(string url, string destFileName, string? expectedMd5 = "")
    {
        // This value contains non-hex letters, so no computed digest can equal it.
        var md5 = "xxx";
        if (File.Exists(Path.Combine(_installerFolder, destFileName)))
        {
            using (var md5Instance = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(Path.Combine(_installerFolder, destFileName)))
                {
                    md5 = CharmInstallationManagerLib.Helpers.InstallFolderSyncer.InstallFolderSyncService
                              .ToHex(md5Instance.ComputeHash(stream), true);
                }
            }

            _logger.Info($"Calculated MD5 = {md5} ");
            _logger.Info($"Expecting  MD5 = {expectedMd5}");

            if (md5 == expectedMd5) return true;
        }

        // Double quotes are removed from the name and percent-encoded in the URL, and trailing
        // backslashes are trimmed. Each value is wrapped in quotes below, and a stray quote or a
        // backslash before the closing quote would split the argument.
        var safeDestFileName = destFileName?.Replace("\"", "").TrimEnd('\\');
        var safeUrl = url?.Replace("\"", "%22").TrimEnd('\\');

        using var process = new Process();
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            FileName = "C:\\charm\\cim\\aria2c.exe",
            Arguments =
                " -c -m 5 --disable-ipv6 --dir \"c:\\charm\\prereq\""
                + $" -o \"{safeDestFileName}\" \"{safeUrl}\""
        };
        process.StartInfo = startInfo;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        process.OutputDataReceived += (sender, eventArgs) =>
        {
            if (!String.IsNullOrWhiteSpace(eventArgs.Data))
                _logger.Info(eventArgs.Data);
        };
        process.ErrorDataReceived += (sender, eventArgs) =>
        {
            if (!String.IsNullOrWhiteSpace(eventArgs.Data))
                _logger.Warn(eventArgs.Data);
        };
        process.EnableRaisingEvents = true;
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        while (!process.HasExited)
        {
            Thread.Sleep(500);
        }

        _logger.Info($"RetCode = {process.ExitCode}");

        // A failed tool run returns false without touching the file, so any partial file stays on
        // disk for the next attempt.
        if (process.ExitCode != 0) return false;

        if (File.Exists(Path.Combine(_installerFolder, destFileName)))
        {
            using (var md5Instance = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(Path.Combine(_installerFolder, destFileName)))
                {
                    md5 = CharmInstallationManagerLib.Helpers.InstallFolderSyncer.InstallFolderSyncService
                              .ToHex(md5Instance.ComputeHash(stream), true);
                }
            }

            _logger.Info($"Calculated MD5 = {md5} ");
            _logger.Info($"Expecting  MD5 = {expectedMd5}");

            return md5 == expectedMd5;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Shared NLog logger named after this class, also used by the process output handlers on their
    /// callback threads.
    /// </summary>
    private static Logger _logger = LogManager.GetCurrentClassLogger();
}
