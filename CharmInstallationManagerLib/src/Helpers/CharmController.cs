/*
 * Starts and stops the CharmServer Windows service and ends leftover Charm processes. Each wait
 * for a service status is capped at 30 seconds. StopAndKillService stops the service, then kills
 * any process still named CharmServer or JSMS, and sends each outcome to Analytics. Every kill
 * goes through Kill, which logs a failure and returns its message instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using NLog;

namespace CharmInstallationManagerLib.Helpers
{
    /// <summary>
    /// Starts and stops the Charm server service, and ends what is left of the Charm programs.
    /// </summary>
    public static class CharmController
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private const string ServiceName = "CharmServer";
        private const string JsmsProcessName = "JSMS";

        public static async Task StartService()
        {
            using (var service = new ServiceController(ServiceName))
            {
                _logger.Info("Starting " + ServiceName);
                service.Start();
                // Nothing here catches failures, so an error from Start, or the wait running past
                // 30 seconds, reaches the caller.
                await service.WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        public static async Task StopAndKillService()
        {
            // One stopwatch spans the whole method, so the time sent for each kill counts from the
            // stop request, not from that kill.
            var sw = Stopwatch.StartNew();
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    // An already stopped service skips Stop and the wait. Both cases send the same
                    // report call, and alreadyStopped tells them apart.
                    var alreadyStopped = service.Status == ServiceControllerStatus.Stopped;
                    if (!alreadyStopped)
                    {
                        _logger.Info("Stopping " + ServiceName);
                        service.Stop();
                        await service.WaitForStatusAsync(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    Analytics.LogServiceStopRequest(true, alreadyStopped, false, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                // A failed stop or a timeout is only logged and reported, and the kills below
                // still run.
                _logger.Error(ex, "Unable to stop " + ServiceName + ": " + ex.Message);
                Analytics.LogServiceStopRequest(false, false, true, sw.ElapsedMilliseconds, ex.Message);
            }

            foreach (var process in Process.GetProcessesByName(ServiceName))
            {
                var errorMessage = Kill(process);
                Analytics.ServerProcessKill(process.ProcessName, process.HasExited, sw.ElapsedMilliseconds, errorMessage != "", errorMessage);
            }

            foreach (var process in Process.GetProcessesByName(JsmsProcessName))
            {
                var errorMessage = Kill(process);
                Analytics.JsmsProcessKill(process.ProcessName, process.HasExited, sw.ElapsedMilliseconds, errorMessage != "", errorMessage);
            }
        }

        /// <summary>
        /// Ends every running Charm program, leaving this one alone.
        /// </summary>
        public static void KillAllRunning()
        {
            var self = Process.GetCurrentProcess().Id;
            // For example, CharmServer and charmclient match through the case-insensitive prefix,
            // but jsms does not, because the JSMS compare is exact. The current process is always
            // skipped.
            foreach (var process in Process.GetProcesses().Where(p => p.Id != self && (p.ProcessName.StartsWith("Charm", StringComparison.OrdinalIgnoreCase) || p.ProcessName == JsmsProcessName)))
            {
                Kill(process);
            }
        }

        private static string Kill(Process process)
        {
            try
            {
                _logger.Info($"Ending {process.ProcessName} ({process.Id})");
                process.Kill();
                // WaitForExit returns false after 10 seconds instead of throwing, so a process
                // still running then is reported with an empty message.
                process.WaitForExit(10000);
                return "";
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"Unable to end {process.ProcessName}: {ex.Message}");
                return ex.Message;
            }
        }
    }
}
