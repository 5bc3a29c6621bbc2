/*
 * Brings the server IP address stored in Charm settings into line with the store IP address in the
 * cloud license. The server-responding and cloud-provisioning checks are declared as dependencies.
 * CheckState fetches the license and compares its StoreIpAddress with
 * SettingsManager.ServerIpAddress. If they differ and testOnly is not set, the cloud value is
 * written over the local one.
 */
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NLog;
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Client.ClientConfig;
using Galtefen.CharmSysCloud.Dto.StoreApi.License;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace CharmInstallationManagerLib.StateCheckers.Shared
{
	public class CharmSettingServerIpAddressStateChecker : StateChecker
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		public override string Name
		{
			get
			{
				return "Charm Setting - Server IP Address";
			}
		}

		public override int Number
		{
			get
			{
				return 17;
			}
		}

		public override CharmInstallationType ApplyTo
		{
			get
			{
				return CharmInstallationType.Server | CharmInstallationType.Client;
			}
		}

		public override StateCheckRunTime RunAt
		{
			get
			{
				return StateCheckRunTime.PrerequisitesInstalled;
			}
		}

		public override Type [ ] Dependencies
		{
			get
			{
				return new Type []
				{ typeof(CharmServerRespondingStateChecker),                    typeof(CharmCloudProvisioningStateChecker),                };
			}
		}

		public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
		{
			StateCheckResults state = new StateCheckResults();
			var sm = new SettingsManager();
			var cloud = new CharmSysCloudClient(new CharmConfigProvider());
			CharmLicenseDto licInfo = await cloud.GetLicenseAsync();
			state.LogMessage("Cloud reports = " + licInfo.StoreIpAddress + " as server IP address");
			// Plain string equality, so any difference in case or whitespace counts as a mismatch
			// and triggers an update.
			if (licInfo.StoreIpAddress == sm.ServerIpAddress)
			{
				state.Changed = false;
				return state;
			}
			state.Changed = true;
			if (testOnly)
			{
				return state;
			}
			state.LogMessage("Updating Server IP Address ");
			// The cloud value wins; the local setting is overwritten through the SettingsManager
			// property setter.
			sm.ServerIpAddress = licInfo.StoreIpAddress;

			return state;
		}
	}
}
