/*
 * Collects telemetry events into the pending list of one shared CharmAnalyticsService and leaves
 * the sending for later. Each Report or Log method asks the service for a new CharmEventDto, which
 * is already queued when it is returned, then fills its fields in place. Nothing goes over the
 * network until FlushCache is called. Events are told apart by the EventType codes 10000 to 10004,
 * and EventSubType separates the three stop or kill events under 10004. Flags are stored as 1 or 0
 * in the Ref integer slots.
 */
using System;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.Helpers
{
    public static class Analytics
    {

        /// <summary>
        /// There is one service instance for the whole process, so every event reported through
        /// this class lands in the same pending list.
        /// </summary>
        private static CharmAnalyticsService _svc = new CharmAnalyticsService();

        public static void ReportStateCheckerResults(int stateCheckerId,string name, bool changed, bool errored, long milliSeconds)
        {
            // The DTO is already in the pending list, so these assignments are what the next flush
            // sends.
            var dto = _svc.GetDto();
            dto.EventType = 10000;
            dto.EventSubType = stateCheckerId;
            dto.Ref1String = name;
            dto.Ref1Int = changed ? 1 : 0;
            dto.Ref2Int = errored ? 1 : 0;
            dto.EventTimeMs = milliSeconds;
        }

        public static void ReportRunResults(StateCheckerRunResultTotals totals, long milliSeconds)
        {
            var dto = _svc.GetDto();
            dto.EventType = 10001;
            dto.EventSubType = 1;
            dto.Ref1Int = totals.Changed;
            dto.Ref2Int = totals.Errored;
            dto.EventTimeMs = milliSeconds;
        }

        /// <summary>
        /// Failures are swallowed here. The service clears its list only after a successful post,
        /// so unsent events stay queued for the next call.
        /// </summary>
        public static async Task FlushCache()
        {
            try
            {
                await _svc.FlushCache();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// This event records no timing, so EventTimeMs keeps its default of 0.
        /// </summary>
        public static void ReportUpgradeCheck(string currentType, string currentVersin, string requireVersion, bool upgraded, bool? upgradeSucess)
        {
            var dto = _svc.GetDto();
            dto.EventType = 10002;
            dto.EventSubType = 1;
            dto.Ref1Int = upgraded?1:0;
            // A null upgradeSucess is recorded as 0, the same as false.
            dto.Ref2Int = upgradeSucess==true?1:0;
            dto.Ref1String = currentType;
            dto.Ref2String = currentVersin;
            dto.Ref3String = requireVersion;
        }

        public static void LogDownloadEvent(string url, long ms)
        {
            var dto = _svc.GetDto();
            dto.EventType = 10003;
            dto.EventSubType = 1;
            dto.EventTimeMs = ms;
            dto.Ref1String = url;
        }

        public static void LogServiceStopRequest(bool success, bool alreadyStopped, bool errored, long ms, string errorMessage="")
        {
            var dto = _svc.GetDto();

            dto.EventType = 10004;
            dto.EventSubType = 1;
            dto.EventTimeMs = ms;
            dto.Ref1Int = success ? 1 : 0;
            dto.Ref2Int = errored ? 1 : 0;
            dto.Ref3Int = alreadyStopped ? 1 : 0;
            dto.Ref1String = errorMessage;
        }

        public static void ServerProcessKill(string processName, bool hasExited, long ms, bool errored, string errorMessage)
        {
            var dto = _svc.GetDto();

            dto.EventType = 10004;
            dto.EventSubType = 2;
            dto.EventTimeMs = ms;
            dto.Ref1Int = hasExited ? 1 : 0;
            dto.Ref2Int = errored ? 1 : 0;
            dto.Ref1String = errorMessage;
            dto.Ref2String = processName;
        }

        public static void JsmsProcessKill(string processName, bool hasExited, long ms, bool errored, string errorMessage)
        {
            var dto = _svc.GetDto();

            dto.EventType = 10004;
            dto.EventSubType = 3;
            dto.EventTimeMs = ms;
            dto.Ref1Int = hasExited ? 1 : 0;
            dto.Ref2Int = errored ? 1 : 0;
            dto.Ref1String = errorMessage;
            dto.Ref2String = processName;
        }
    }
}
