/*
 * Installs the product from a setup executable, either downloaded or already local. InstallFrom
 * runs its steps in a fixed order. It obtains the file, stops the service and kills processes
 * through CharmController, then runs setup silently and waits for it to exit. Finally it restarts
 * the service on server installs. Stop and kill failures are logged and do not halt the install,
 * while a download failure is logged and rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using NLog;

namespace CharmInstallationManagerLib.Installation
{
    public class CharmInstaller
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public async Task InstallFrom(string url, bool isServer, bool isLocal, CancellationToken? cancelToken = null)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            string tempFile;
            if (!isLocal)
            {
                _logger.Info("Install From {0} Starting", url);
                // The temp file is named after the last segment of the URL, so a URL ending in
                // /setup.exe gives setup.exe in the temp folder. Any previous copy is deleted
                // first.
                tempFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(url));
                _logger.Info("Downloading to {0}", tempFile);


                using var client = new WebClient();
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }

                    var downloadTask = client.DownloadFileTaskAsync(url, tempFile);
                    if (cancelToken.HasValue)
                    {
                        // Wait blocks this thread. If the token is canceled while waiting, it
                        // throws OperationCanceledException, which the catch logs and rethrows.
                        // The check below covers a token canceled by the time the wait ended, and
                        // returns before any process is stopped.
                        downloadTask.Wait(cancelToken.Value);
                        if (cancelToken.Value.IsCancellationRequested)
                        {
                            _logger.Info("Cancellation Requested");
                            return;
                        }
                    }
                    else
                    {
                        await downloadTask;
                    }
                }
                catch (Exception downloadEx)
                {
                    _logger.Error(downloadEx, "Download Failed With Error {0}", downloadEx.Message);
                    throw;
                }

                _logger.Info("Done");
            }
            else
            {
                // For a local install, the url argument is the path of the setup executable
                // itself.
                tempFile = url;
            }

            _logger.Info("Stopping Charm Processes");
            try
            {
                // The service and processes are stopped before setup runs. Errors are only logged,
                // and the install continues.
                await CharmController.StopAndKillService();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception when stop/kill service {0}", ex.Message);
            }

            try
            {
                CharmController.KillAllRunning();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception when stop/kill apps {0}", ex.Message);
            }

            _logger.Info("Starting Installer");
            // Runs setup with silent Inno Setup switches. /TYPE picks the setup type, tserver or
            // tclient, the same values later read back as InstalledType.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = tempFile,
                    Arguments =
                        "/SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /SP- /SILENT /TYPE=" +
                        (isServer ? "tserver" : "tclient"),
                }
            };
            process.Start();
            // Blocks until setup exits, so the service is started only after setup has finished.
            process.WaitForExit();

            // Only server installs start the service afterwards.
            if (isServer)
            {
                await CharmController.StartService();
            }

            return;
        }


    }
}
