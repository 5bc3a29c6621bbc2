/*
 * Finds the setup on the server machine itself, from index.json in the shared folder. It reports
 * success only when both the index and the setup file it names exist. Otherwise Message says which
 * of the two is missing.
 */
using System;
using System.IO;
using CharmInstallationManagerLib.Helpers;
using Newtonsoft.Json;

namespace CharmInstallationManagerLib.Installation.SetupInfoProvider
{
    public class LocalSetupInfoProvider
    {
        public const string CharmSharedFolder = @"C:\charm\shared\charm";
        public const string CharmVersionJsonPath = @"C:\charm\shared\charm\index.json";

        public AvailableVersionInfo GetSetupInfo()
        {
            var results = new AvailableVersionInfo();
            if (File.Exists(CharmVersionJsonPath))
            {
                // Read and parse errors are not caught here and reach the caller.
                var version = JsonConvert.DeserializeObject<CimVersionInfo>(File.ReadAllText(CharmVersionJsonPath));
                results.Version = version.Current;
                // Path.Combine returns Url unchanged if it is already a rooted path; otherwise the
                // file is looked for inside the shared folder.
                results.SetupExeLocation = Path.Combine(CharmSharedFolder, version.Url);
                if (File.Exists(results.SetupExeLocation))
                {
                    results.Message = "All Good";
                    results.IsLocal = true;
                    results.IsGoodToGo = true;
                    return results;
                }
                else
                {
                    results.Message = "File " + version.Url + " was not found.";
                }
            }
            else
            {
                results.Message = "Unable to find Version File (index.json)";
            }

            return results;
        }
    }
}
