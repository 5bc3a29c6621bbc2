using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.Helpers
{
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Waits on a worker thread; throws System.ServiceProcess.TimeoutException when the status is
        /// not reached in time.
        /// </summary>
        public static Task WaitForStatusAsync(this ServiceController service, ServiceControllerStatus status, TimeSpan timeout)
        {
            return Task.Run(() => service.WaitForStatus(status, timeout));
        }
    }
}
