/*
 * Reports whether a Windows service whose name starts with CharmServer exists on a server install,
 * once Charm is installed. It never changes anything. A missing service sets Errored and logs a
 * message, and a found one leaves Errored and Changed false, in test and normal runs alike.
 */
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using NLog;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmServerInstalledStateChecker : StateChecker
    {
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private const string ServiceName = "CharmServer";

        public override string Name
        {
            get { return $"Charm Server Installed"; }
        }

        public override int Number => 11;

        public override CharmInstallationType ApplyTo
        {
            get { return CharmInstallationType.Server; }
        }

        public override StateCheckRunTime RunAt => StateCheckRunTime.CharmInstalled;

        public override async Task<StateCheckResults> CheckState(bool testOnly, System.Collections.Generic.IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            StateCheckResults results = new StateCheckResults();

            ServiceController service=null;
            // Service enumeration runs on a thread-pool task. Every returned controller is
            // disposed there, and afterwards only the null test on service is made.
            await Task.Run(() =>
            {
                var services = ServiceController.GetServices();
                // A prefix match, so any service whose name is CharmServer followed by more
                // characters also counts as installed.
                service = services.FirstOrDefault(s => s.ServiceName.StartsWith(ServiceName));
                foreach (var s in services) s.Dispose();
            });

            if (service == null)
            {
                results.Errored = true;
                results.LogMessage($"Charm Server {ServiceName} Not Found/Installed");
                return results;
            }

            results.Errored = false;
            results.Changed = false;
            return results;
        }
    }
}
