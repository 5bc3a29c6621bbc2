/*
 * Describes one telemetry event as CharmAnalyticsService posts it in JSON. The id, computer, API
 * key and timestamp are filled when the object is constructed. So TimeStampUtc marks when GetDto
 * created the event, not when it was flushed. The Ref slots are generic carriers whose meaning
 * depends on EventType.
 */
using System;
using Galtefen.Charm.Configuration;

namespace CharmInstallationManagerLib.Helpers
{

    public class CharmEventDto
    {
        public Guid EventGid { get; set; } = Guid.NewGuid();

        public int EventType { get; set; }
        public int EventSubType { get; set; }
        public long EventTimeMs { get; set; }
        public Guid? UserGid { get; set; }
        /// <summary>
        /// Read from the shared configuration at construction, so each new event copies whatever
        /// values the configuration holds at that moment.
        /// </summary>
        public Guid? ComputerGid { get; set; } = CharmConfigurationService.Shared.Config.ComputerGuid;
        public string ApiKey { get; set; } = CharmConfigurationService.Shared.Config.ApiKey;

        public DateTime TimeStampUtc { get; set; } = DateTime.UtcNow;

        public Guid? Ref1Gid { get; set; }
        public Guid? Ref2Gid { get; set; }
        public Guid? Ref3Gid { get; set; }

        public int? Ref1Int { get; set; }
        public int? Ref2Int { get; set; }
        public int? Ref3Int { get; set; }

        public DateTime? Ref1DateTime { get; set; }
        public DateTime? Ref2DateTime { get; set; }
        public DateTime? Ref3DateTime { get; set; }

        /// <summary>
        /// Unlike the other Ref slots these are not nullable, so unused ones serialize as 0.
        /// </summary>
        public decimal Ref1Decimal { get; set; }
        public decimal Ref2Decimal { get; set; }
        public decimal Ref3Decimal { get; set; }

        public string Ref1String { get; set; }
        public string Ref2String { get; set; }
        public string Ref3String { get; set; }

    }
}
