/*
 * Enables Remote Desktop by clearing the fDenyTSConnections value under the Terminal Server
 * registry key. CheckState passes the return value of CheckIt straight into Changed. That value is
 * false when fDenyTSConnections is already 0, and true when it was nonzero and was reset to 0, or
 * would be reset under testOnly.
 */
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using Microsoft.Win32;
using NLog;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.StateCheckers.Shared
{
	public class CharmServerRdpEnabledStateChecker : StateChecker
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();

		public override string Name
		{
			get
			{
				return "System - RDP Enabled";
			}
		}

		public override int Number
		{
			get
			{
				return 12;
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
				return StateCheckRunTime.BeforePrerequisiesInstalled;
			}
		}

		public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
		{
			return new StateCheckResults
				{
					Changed = CheckIt(testOnly),
				};
		}

		public static bool CheckIt(bool testOnly)
		{
			try
			{
				var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
				var terminalServerSubKet = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

				// The key is opened writable even in test mode, so a test-only run still needs
				// write access to HKLM.
				using (RegistryKey key = baseKey.OpenSubKey(terminalServerSubKet, true))
				{
					int value = (int)key.GetValue(@"fDenyTSConnections");
					if (value == 0)
					{
						return false;
					}
					if (testOnly)
					{
						return true;
					}

					key.SetValue(@"fDenyTSConnections", 0, RegistryValueKind.DWord);
					_logger.Info("RDP is now Enabled");
					key.Flush();
					key.Close();
				}
			}
			catch
			{ }
			// Any exception, such as a missing key, a missing value or a value that is not an int,
			// is swallowed and lands here, so the result is then Changed = true.
			return true;
		}
	}
}
