/*
 * Records one maintenance job on a fixed asset with its date, note, cost and optional vendor.
 * After creation, OwedTo can tie the job to a supplier account, and SetJournalEntry links the
 * entry that books its cost.
 */
using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// Maintenance done on a fixed asset, and what it cost.
    /// </summary>
    public sealed class FixedAssetMaintenance : BaseEntity
    {
        private FixedAssetMaintenance() { }

        public FixedAssetMaintenance(Guid companyId, Guid fixedAssetId, DateTime date,
            string description, decimal cost, string? vendor, string deviceId, string createdBy)
        {
            // Blank or whitespace-only notes are rejected; a valid note is stored trimmed.
            if (string.IsNullOrWhiteSpace(description))
                throw new ArgumentException("A maintenance note is required.", nameof(description));
            // Zero cost passes, so work done free of charge can still be logged.
            if (cost < 0) throw new ArgumentException("Cost cannot be negative.", nameof(cost));

            CompanyId = companyId;
            FixedAssetId = fixedAssetId;
            Date = date.Date;
            Description = description.Trim();
            Cost = cost;
            // A blank vendor becomes null rather than an empty string.
            Vendor = string.IsNullOrWhiteSpace(vendor) ? null : vendor.Trim();
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid FixedAssetId { get; private set; }
        public DateTime Date { get; private set; }
        public string Description { get; private set; } = string.Empty;
        public decimal Cost { get; private set; }
        public string? Vendor { get; private set; }
        public Guid? JournalEntryId { get; private set; }

        /// <summary>The supplier it was bought on an account from, if any.</summary>
        public Guid? SupplierId { get; private set; }

        /// <summary>
        /// Sets the supplier only and leaves ModifiedOn and ModifiedBy unchanged, unlike
        /// SetJournalEntry.
        /// </summary>
        public void OwedTo(Guid supplierId)
        {
            SupplierId = supplierId;
        }

        /// <summary>
        /// Replaces any earlier journal link and stamps the change time in UTC.
        /// </summary>
        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
