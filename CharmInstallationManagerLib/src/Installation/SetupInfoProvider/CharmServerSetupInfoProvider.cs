/*
 * Looks up the setup the product server publishes by fetching /shared/charm/index.json on port
 * 10175. The index gives the current version and the setup file name, and the file name is turned
 * into an absolute download URL. A blank server address, a non-success status or an exception each
 * return a result with IsGoodToGo false and a Message, rather than throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Helpers;
using CharmInstallationManagerLib.SystemConfiguration;
using Newtonsoft.Json;
using NLog;

namespace CharmInstallationManagerLib.Installation.SetupInfoProvider
{
    public class CharmServerSetupInfoProvider
    {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public async Task<AvailableVersionInfo> GetSetupInfo()
        {
            var results = new AvailableVersionInfo();

            var settings = new SettingsManager();
            if (string.IsNullOrWhiteSpace(settings.ServerIpAddress))
            {
                results.Message = "Server IP Address is not set.";
                return results;
            }
            
            try
            {
                using (var client = new HttpClient())
                {
                    var url = "http://" + settings.ServerIpAddress + ":10175";
                    _logger.Info("Server URL " + url);
                    client.BaseAddress = new Uri(url);

                    // Add an Accept header for JSON format.
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));

                    // List data response.
                    HttpResponseMessage response = await client.GetAsync("/shared/charm/index.json");
                    if (response.IsSuccessStatusCode)
                    {
                        // Parse the response body.
                        var version =
                            JsonConvert.DeserializeObject<CimVersionInfo>(
                                await response.Content.ReadAsStringAsync());

                        results.Version = version.Current;
                        results.SetupExeLocation = string.Format("{0}shared/charm/{1}", client.BaseAddress,
                            version.Url);
                        // The setup is remote and has to be downloaded before it can run.
                        results.IsLocal = false;

                        results.IsGoodToGo = true;

                        return results;
                    }
                    else
                    {
                        results.Message =
                            string.Format("Did not receipve success status code -> {0}", response.StatusCode);
                        _logger.Info("Results from " + response.RequestMessage.RequestUri);
                        // The body is read and its content discarded.
                        await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                results.Message = "Unexpected exception: " + ex.Message;
            }

            return results;
        }
    }
}
