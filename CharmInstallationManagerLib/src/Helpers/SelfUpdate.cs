/*
 * Updates this tool by fetching an index.json for a release channel and comparing the version it
 * lists with the running assembly. When the two differ, it downloads the listed installer and
 * launches it. CimVersionInfo is the shape of that JSON.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using System.Diagnostics;
using NLog;

namespace CharmInstallationManagerLib.Helpers
{
    public static class SelfUpdate
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public static void CheckForUpdate(string channel)
        {
            using (var wc = new WebClient())
            {
                _logger.Info("Checking for new version in channel "+channel);

                // The random GUID in the query string makes each request URL unique, so caches
                // along the way do not return an older index.
                var url = $"https://releases.example/cim/{channel}/index.json?{Guid.NewGuid()}";
                _logger.Info("Checking " + url + " for new version");
                var reply = wc.DownloadString(url);
                _logger.Debug("Received : " + reply);

                var cimInfo = JsonConvert.DeserializeObject<CimVersionInfo>(reply);

                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                var currentVersion = $"{assemblyName.Version.Major}.{assemblyName.Version.Minor}.{assemblyName.Version.Build}";

                _logger.Info("Current Version = " + currentVersion);
                _logger.Info("Latest Version = " + cimInfo.Current);
                _logger.Info("URL = " + cimInfo.Url);

                if (currentVersion != cimInfo.Current)
                {
                    _logger.Info("Updating...");

                    string tempFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe");
                    _logger.Info("Downloading " + cimInfo.Url + " to " + tempFileName);

                    wc.DownloadFile(cimInfo.Url, tempFileName);

                    _logger.Info("Running installer");
                    // Process.Start returns without waiting, so the installer runs on its own with
                    // silent flags while this method returns.
                    Process.Start(tempFileName, @"/VERYSILENT /FORCECLOSEAPPLICATIONS");

                }
            }
        }
    }

    public class CimVersionInfo
    {
        [JsonProperty("current")]
        public string Current { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

}
