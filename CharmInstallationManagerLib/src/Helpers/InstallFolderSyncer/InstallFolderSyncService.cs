/*
 * Keeps C:\charm\shared\charm holding the latest installer published by the cloud service, plus an
 * index.json pointing at it. SyncIt asks the cloud client for the latest version and the license.
 * It stops if the license or its release channel is missing, or if the version check reports an
 * error. Otherwise it downloads the installer to a .download file and fetches a checksum from the
 * same URL with .smd5 appended. The file is renamed into place only when the MD5 digests match,
 * and ToHex formats the computed digest for that comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Client.ClientConfig;
using Galtefen.CharmSysCloud.Dto.StoreApi.VersionCheck;

namespace CharmInstallationManagerLib.Helpers.InstallFolderSyncer
{
    public class InstallFolderSyncService
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public static async Task SyncIt()
        {

            if (!Directory.Exists(@"C:\charm\shared\charm"))
            {
                Directory.CreateDirectory(@"C:\charm\shared\charm");   
            }

            var charmClient = new CharmSysCloudClient(new CharmConfigProvider());
            _logger.Info("Grabbing version info from cloud...");
            StoreVersionResultsDto version = await charmClient.LatestVersionCheck();
            _logger.Info("Cloud Version Info");
            _logger.Info("---------------------------------------------------");
            _logger.Info($"Error:                   {version.Error}");
            _logger.Info($"Message:                 {version.Message}");
            _logger.Info($"Channel:                 {version.Channel}");
            _logger.Info($"Version:                 {version.Version}");
            _logger.Info($"Ring:                    {version.Ring}");
            _logger.Info($"Url:                     {version.Url}");

            var licenseDto = await charmClient.GetLicenseAsync();

            if (licenseDto == null)
            {
                _logger.Error("No license information returned from cloud.  Verify API key and cloud config");
                return;
            }

            if (string.IsNullOrWhiteSpace(licenseDto.CharmReleaseChannelName))
            {
                _logger.Error("Release channel is null/empty.  Verify release channel with cloud.");
                return;
            }
            
            // The channel name is only logged; the installer to fetch comes from version.Url.
            var whichRelease = licenseDto.CharmReleaseChannelName.ToLower();
            _logger.Info("Cloud Reports Release Channel = {0}",whichRelease);
            
            if (version.Error)
            {
                _logger.Error("No version to download: {0}", version.Message);
                return;
            }

            // Step 1 - Download the installer
            var uri = new Uri(version.Url);
            // The file name is the last segment of the URL path, so a path ending in
            // /builds/setup.exe is saved as setup.exe. A file already present with that name
            // counts as done and is not checksummed again.
            var filename = Path.GetFileName(uri.LocalPath);
            var fileWithPath = Path.Combine(@"C:\charm\shared\charm", filename);
            _logger.Info("FileName/URL    = "+filename);

            if (File.Exists(fileWithPath))
            {
                _logger.Info("We already have it...");
            }
            else
            {
                var sw = Stopwatch.StartNew();
                _logger.Info("Don't have it.. let's download it...");

                var originalSMD5 = "";
                using (var webClient = new WebClient())
                {
                    // A leftover .download file comes from an earlier run that stopped or failed
                    // verification, and it is removed before downloading again.
                    if (File.Exists(fileWithPath + ".download"))
                    {
                        _logger.Info("Deleting previousily aborted file.");
                        File.Delete(fileWithPath + ".download");
                    }

                    // Starting at MinValue makes the first progress event log straight away; later
                    // events log at most once every five seconds.
                    var lastProgress = DateTime.MinValue;

                    _logger.Info("Downloading file from "+version.Url);
                    webClient.DownloadProgressChanged += (sender, args) =>
                    {
                        // Progress events can arrive on other threads, so the lock keeps the read
                        // and update of lastProgress together.
                        lock (webClient)
                        {
                            if (DateTime.Now.Subtract(lastProgress).TotalSeconds > 5)
                            {
                                _logger.Info($"Downloaded {args.ProgressPercentage}%");
                                lastProgress = DateTime.Now;
                            }
                        }
                    };

                    await webClient.DownloadFileTaskAsync(version.Url, fileWithPath+".download");
                    _logger.Info("Downloaded, Grabbing .smd5 from "+version.Url+".smd5");
                    originalSMD5 = await webClient.DownloadStringTaskAsync(version.Url + ".smd5");
                    _logger.Info("Download SMD5 = "+originalSMD5);

                    // The stopwatch started before the installer download, so the elapsed time
                    // also covers fetching the checksum.
                    Analytics.LogDownloadEvent(version.Url, sw.ElapsedMilliseconds);
                }

             

                var ourMD5 = "xxx";
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(fileWithPath + ".download"))
                    {
                        // The digest is uppercase hex and the comparison below is case-sensitive
                        // after trimming. The .smd5 text must therefore hold the digest in
                        // uppercase, though surrounding whitespace such as a trailing newline is
                        // allowed.
                        ourMD5 = ToHex(md5.ComputeHash(stream), true);
                    }
                }

                _logger.Info("Calculated MD5 = "+ourMD5+" ");
                _logger.Info("Expecting  MD5 = "+originalSMD5);

                if (ourMD5.Trim()==originalSMD5.Trim())
                {
                    // With 12 attempts and a one-second pause after each failure, renaming gives
                    // up after about 12 seconds and leaves the .download file in place.
                    var tries = 0;
                    var done = false;
                    
                    // Do a bunch of times, because windows might have the file open for writing
                    //  Windows Defender/AV might take some time to finish writing the file and 
                    //  release the handles.
                    while (done==false && tries < 12)
                    {
                        try
                        {
                            _logger.Info("Renaming...");
                            tries++;
                            File.Move(fileWithPath + ".download", fileWithPath);
                            done = true;
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn($"Unable to move file (Attempt #{tries}).Waiting 10 seconds before I try again... ");
                            Thread.Sleep(1000);
                        }
                    }

                    if (!done)
                    {
                        _logger.Error("Was never able to rename file.  Aborting!");
                        return;
                    }

                    
                    _logger.Info("Creating JSON");
                    // Written only after a successful rename, the index records the version and
                    // the bare file name, e.g. {"current":"5.1", "url":"setup.exe"}, overwriting
                    // any earlier index.json.
                    File.WriteAllText(@"c:\charm\shared\charm\index.json", "{\"current\":\"" + version.Version + "\", \"url\":\"" + filename + "\"}");
                }
                else
                {
                    // On a mismatch the unverified .download file stays behind and is deleted at
                    // the start of the next download.
                    _logger.Error("Didn't match");
                }
                
               
            }
        }
        /// <summary>
        /// Produces two hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF", or "0aff" with
        /// upperCase false. An empty array gives an empty string.
        /// </summary>
        public static string ToHex(byte[] bytes, bool upperCase)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));
            return result.ToString();
        }
    }
}
