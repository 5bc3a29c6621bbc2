/*
 * Makes sure the cloud license service records this machine's main IP as the store server address,
 * on server installs. CheckState fetches the license through the cloud client and compares its
 * StoreIpAddress with the local IP. When they differ it sets Changed and, unless testOnly,
 * registers the local IP with the cloud. GetLicense is a standalone helper that fetches the same
 * license without any comparison.
 */
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Client.ClientConfig;
using System.Collections.Generic;
using System.Net.Http;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;
using System.Threading.Tasks;
using Galtefen.CharmSysCloud.Dto.StoreApi.License;

namespace CharmInstallationManagerLib.StateCheckers
{
    public class CharmCloudProvisioningStateChecker : StateChecker
    {
        public override string Name
        {
            get { return "Charm Cloud Provisioning"; }
        }

        public override int Number => 8;
        public override CharmInstallationType ApplyTo => CharmInstallationType.Server;

        public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

        public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
        {
            var results = new StateCheckResults();

            //Attempt to Configure Charm Cloud
            var localIp = NetworkHelper.GetMainIpAddress();
            var cloud = new CharmSysCloudClient(new CharmConfigProvider());

            results.LogMessage("Local IP = " + localIp);
             
            // A failure from the cloud call is not caught here and propagates out of CheckState;
            // dependentResults is not consulted.
            var license = await cloud.GetLicenseAsync();
            results.LogMessage("Cloud reports = " + license.StoreIpAddress);

            // An exact string comparison, so surrounding whitespace or a differently formatted
            // address counts as a mismatch and leads to registration.
            if (license.StoreIpAddress == localIp)
            {
                results.Changed = false;
                return results;
            }

            results.Changed = true;
            if (!testOnly)
            {
                results.LogMessage("Updating charm cloud");
                // The IP is looked up again here instead of reusing localIp.
                await cloud.RegisterServerAsync(NetworkHelper.GetMainIpAddress());
            }
            return results;
        }

        public static async Task<CharmLicenseDto> GetLicense()
        {
            var cloud = new CharmSysCloudClient(new CharmConfigProvider());

            return await cloud.GetLicenseAsync();
        }
    }
}
