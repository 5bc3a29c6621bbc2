/*
 * Sends a status report for server installations to a cloud service as JSON. ReportToCloudAsync
 * returns early for other install types, fills a StoreServerCimReportDto, picks the dev or
 * production base address from CHARM_ENVIRONMENT and posts the report with the configured secret
 * as an API key header. Update gathers each field in its own try block and runs
 * SqlServerUpgradeHelper's checks in silent mode, so one failing probe yields error for that field
 * only and the report is still sent.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Installation;
using Newtonsoft.Json;
using NLog;
using Galtefen.Charm.Configuration;

namespace CharmInstallationManagerLib;

public class StoreCloudReportingHelper
{
    /// <summary>
    /// One client is shared by all calls, so its default headers persist between reports.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();
    private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

    public const string DevUrl = "https://dev-storewebapi.example/";
    public const string PrdUrl = "https://prd-storewebapi.example/";

    public static async Task ReportToCloudAsync()
    {
        if (CharmConfigurationService.Shared.Config.InstallType !=
            Galtefen.Charm.Configuration.Config.CharmConfig.CharmInstallTypes.Server)
        {
            logger.Info("Not a server, skipping cloud reporting.");
            return;
        }

        logger.Info("Reporting to cloud");

        var reportObject = new StoreServerCimReportDto();
        await reportObject.Update();
            
        // Only the value dev, in any letter case, selects the dev address; an unset variable or
        // any other value selects production.
        var uri = Environment.GetEnvironmentVariable("CHARM_ENVIRONMENT")?.ToLower() == "dev" ? DevUrl : PrdUrl;
            
        uri += "store/cimStatusController/report";

        var jsonString = JsonConvert.SerializeObject(reportObject);
        var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

        // Network and HTTP failures are logged and swallowed, so the caller never sees an
        // exception from the post, and an unsuccessful status is only logged.
        try
        {
            logger.Debug($"Reporting to {uri}");
            logger.Debug($" Data: {jsonString}");


            // Removing the header first keeps a single key value on the shared client; a plain Add
            // on every call would append another value for the same header.
            httpClient.DefaultRequestHeaders.Remove("X-Api-Key");
            httpClient.DefaultRequestHeaders.Add("X-Api-Key",
                CharmConfigurationService.Shared.Config.CharmCloud.Secret);

            var response = await httpClient.PostAsync(
                uri,
                content);
            if (response.IsSuccessStatusCode)
            {
                logger.Info("Report successfully sent to the cloud.");
            }
            else
            {
                logger.Error($"Failed to send report. Status code: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Exception occurred while sending report to the cloud.");
        }
    }


    public class StoreServerCimReportDto
    {
        public string? SqlVersion { get; set; }
        public string? CimVersion { get; set; }
        public string? CharmVersion { get; set; }

        /// <summary>
        /// Both statuses take ready, notready or error. For SP3, notready also covers a server that
        /// already has SP3 applied.
        /// </summary>
        public string SqlSp3UpgradeStatus { get; set; }
        public string Sql2022UpgradeStatus { get; set; }

        public async Task Update()
        {
            try
            {
                SqlVersion = SqlServerUpgradeHelper.GetInstalledSqlVersion();
            }
            catch (Exception e)
            {
                SqlVersion = "error";
            }

            try
            {
                CharmVersion =
                    (await new CurrentInstallationInfoProvider().GetCurrentInstallationInfo()).InstalledVersion;
            }
            catch (Exception e)
            {
                CharmVersion = "error";
            }

            try
            {
                CimVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception e)
            {
                CimVersion = "error";
            }

            try
            {
                // Silent mode keeps this check's failure messages at Debug instead of Error.
                var sp3Ok = SqlServerUpgradeHelper.CheckSp3(true);
                SqlSp3UpgradeStatus = sp3Ok ? "ready" : "notready";
            }
            catch (Exception e)
            {
                SqlSp3UpgradeStatus = "error";
            }

            try
            {
                var sql2022Ok = SqlServerUpgradeHelper.Check2022(true);
                Sql2022UpgradeStatus = sql2022Ok ? "ready" : "notready";
            }
            catch (Exception e)
            {
                Sql2022UpgradeStatus = "error";
            }
        }
    }
}
