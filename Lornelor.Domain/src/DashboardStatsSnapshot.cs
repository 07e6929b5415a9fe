using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    ///   One row per company per day holding the computed Admin Home + Sales
    ///   Dashboard stats as a JSON blob. Rebuilt on demand by the refresh
    ///   handler so the first open of the day and the refresh button do the
    ///   same job, and reports can query yesterday's numbers without rerunning
    ///   the grid.
    /// </summary>
    public sealed class DashboardStatsSnapshot : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public DateTime StatsDate { get; private set; }
        public DateTime GeneratedAtUtc { get; private set; }
        public string PayloadJson { get; private set; } = string.Empty;

        private DashboardStatsSnapshot() { }

        public DashboardStatsSnapshot(Guid companyId, DateTime statsDate, string payloadJson,
            string? deviceId, string createdBy)
        {
            // Both guards run before any field is set, so a rejected call leaves no half-built
            // snapshot.
            if (companyId == Guid.Empty) throw new ArgumentException("CompanyId is required.", nameof(companyId));
            if (string.IsNullOrWhiteSpace(payloadJson)) throw new ArgumentException("Payload is required.", nameof(payloadJson));
            CompanyId = companyId;
            // The time is dropped, so the row is keyed by calendar day; the company-per-day rule
            // depends on this.
            StatsDate = statsDate.Date;
            PayloadJson = payloadJson;
            // Records when the numbers were computed, which is separate from the row's audit
            // stamps.
            GeneratedAtUtc = DateTime.UtcNow;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void ReplacePayload(string payloadJson, string modifiedBy)
        {
            if (string.IsNullOrWhiteSpace(payloadJson)) throw new ArgumentException("Payload is required.", nameof(payloadJson));
            PayloadJson = payloadJson;
            GeneratedAtUtc = DateTime.UtcNow;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
            // Marks the row pending again so the replaced payload is synced like a new one.
            SyncStatus = SyncStatus.Pending;
        }
    }
}
