/*
 * Asks the product server for its version over HTTP on port 10173, using the address from
 * SettingsManager. GetInfo never throws and never returns null. A blank address, a non-success
 * status or any exception sets Errored and ErrorMessage instead of Version. On success the version
 * is cut to three parts so it can be compared as a string with the installed and available
 * versions.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CharmInstallationManagerLib.SystemConfiguration;
using NLog;

namespace CharmInstallationManagerLib.Installation.Server
{
    public class ServerVersionProvider
    {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public async Task<ServerVersionInfo> GetInfo()
        {
            var info = new ServerVersionInfo();

            var settings = new SettingsManager();
            // Without an address no request is made.
            if (string.IsNullOrWhiteSpace(settings.ServerIpAddress))
            {
                _logger.Warn("Server IP Address is not set (need to run cim check maybe?)");
                info.ErrorMessage = "Server IP Address is not set";
                info.Errored = true;
                return info;
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("http://" + settings.ServerIpAddress + ":10173");

                    // Add an Accept header for JSON format.
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // List data response.
                    HttpResponseMessage response = await client.GetAsync("JSMSInt/version");
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is a JSON string, so the quotes are stripped before
                        // System.Version parses it. Text that does not parse throws and lands in
                        // the catch below.
                        var version = Version.Parse((await response.Content.ReadAsStringAsync()).Replace("\"", ""));
                        info.Version = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
                        return info;
                    }
                    else
                    {
                        info.Errored = true;
                        info.ErrorMessage = string.Format("Did not receipve success status code {0}", response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                info.Errored = true;
                info.ErrorMessage = "Unexpected exception: " + ex.Message;
            }

            return info;
        }
    }
}
