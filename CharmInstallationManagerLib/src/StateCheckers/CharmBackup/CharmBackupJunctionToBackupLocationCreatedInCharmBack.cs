/*
 * Makes sure the fixed path C:\charm\backup\dbbak is a junction that points at the database backup
 * folder stored in the SystemSetting table. CheckState skips with Errored set if any dependency
 * result errored. It then gets the target from GetBackupFolder and accepts an existing junction
 * that already has that target. Otherwise it removes what sits at the path and creates a new
 * junction there. When testOnly is set, it returns at the first point where a change would be
 * needed, reporting Changed without touching the disk.
 */
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration;
using CharmInstallationManagerLib.SystemConfiguration.StateCheckers;
using NCode.ReparsePoints;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.StateCheckers.CharmBackup
{
	public class CharmBackupJunctionToBackupLocationCreatedInCharmBack : StateChecker
	{
		public const string CharmBackupFolderDbJunctionName = @"C:\charm\backup\dbbak";


		public override string Name => "Charm Backup - Junction to DB Backup Folder";
		public override int Number => 61;


		public override CharmInstallationType ApplyTo => CharmInstallationType.Server;

		public override StateCheckRunTime RunAt => StateCheckRunTime.PrerequisitesInstalled;

		public override Type[] Dependencies
		{
			get
			{
				return new Type[]
				{
					typeof(CharmFolderStateChecker),
					typeof(SqlServerCharmDatabaseAPIKeyMatches),
				};
			}
		}

		public override async Task<StateCheckResults> CheckState(bool testOnly, IDictionary<IStateChecker, StateCheckResults> dependentResults = null)
		{
			StateCheckResults results = new StateCheckResults();
			// A null dictionary means no dependency results were passed, so the check goes ahead;
			// otherwise one errored dependency is enough to skip.
			if (dependentResults != null)
			{
				if (dependentResults.Values.Any(d => d.Errored))
				{
					results.Errored = true;
					results.LogMessage("Dependent check failed, skipped.");
					return results;
				}
			}


			string newLocation = await GetBackupFolder();
			if (Directory.Exists(newLocation))
			{
				// When the setting already names the junction path itself, no link is needed; the
				// setting's trailing backslash is trimmed first, so "C:\charm\backup\dbbak\" still
				// matches.
				if (string.Equals(System.IO.Path.GetFullPath(newLocation).TrimEnd('\\'), System.IO.Path.GetFullPath(CharmBackupFolderDbJunctionName), StringComparison.OrdinalIgnoreCase))
				{
					results.Errored = false;
					results.Changed = false;
					return results;
				}

				IReparsePointProvider provider = ReparsePointFactory.Provider;
				if (Directory.Exists(CharmBackupFolderDbJunctionName))
				{
					ReparseLink link = provider.GetLink(CharmBackupFolderDbJunctionName);
					// Targets are compared lowercased with trailing backslashes removed, so a
					// junction to C:\Local\DbBak\ matches the setting c:\local\dbbak.
					if (link.Type == LinkType.Junction && link.Target.ToLower().TrimEnd('\\') == newLocation.ToLower().TrimEnd('\\'))
					{
						results.Changed = false;
						results.Errored = false;
						return results;
					}
					if (link.Type == LinkType.Unknown)
					{
						results.LogMessage("Link type is unknown");
						results.Changed = true;
						if (testOnly)
						{
							return results;
						}
					}
					if (link.Type == LinkType.Junction)
					{
						results.LogMessage("Link type is Junction, but target is invalid (" + link.Target + " != " + newLocation + ")");
						results.Changed = true;
						if (testOnly)
						{
							return results;
						}
					}
					if (link.Type == LinkType.Symbolic)
					{
						results.LogMessage("Symbolic link found to " + link.Target);
						results.Changed = true;
						if (testOnly)
						{
							return results;
						}
					}
					// A hard link is reported as an error in both modes and is left in place
					// rather than deleted.
					if (link.Type == LinkType.HardLink)
					{
						results.LogMessage("Hard link/file where a junciton should be");
						results.Errored = true;
						return results;
					}
					// Reached in apply mode after the checks above; the existing entry is removed
					// so CreateLink can place the junction at the same path.
					Directory.Delete(CharmBackupFolderDbJunctionName);
				}

				// This test-only exit applies when no folder existed at the junction path; a link
				// would be created.
				results.Changed = true;
				if (testOnly)
				{
					return results;
				}
				provider.CreateLink(CharmBackupFolderDbJunctionName, newLocation, LinkType.Junction);

			}
			else
			{
				// A missing backup folder is an error rather than a change, so the junction is
				// only pointed at a folder that already exists.
				results.Errored = true;
				results.LogMessage("Unable to find backup folder named " + newLocation);
				return results;
			}
			return results;
		}

		/// <summary>
		/// Reads system.backup.folder from the Charm database; a null result or a value whose text
		/// is blank both fall back to c:\local\dbbak\, so the caller always gets a non-empty path.
		/// </summary>
		private async Task<string> GetBackupFolder()
		{
			object folderObj = await CharmDatabaseHelper.ExecuteScalarCharm("select value from SystemSetting where setting = 'system.backup.folder'");
			if (folderObj == null)
			{
				return @"c:\local\dbbak\";
			}
			string s = folderObj.ToString();
			if (string.IsNullOrWhiteSpace(s))
			{
				return @"c:\local\dbbak\";
			}
			return s;
		}
	}
}
