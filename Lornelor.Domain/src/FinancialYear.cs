/*
 * Models a company's accounting year as a span of calendar dates with a status. The constructor
 * and SetPeriod both require the end to come after the start, and both keep dates only. Contains
 * tests whether a given day lies in the span. Close moves an active year to Closed and Lock sets
 * Locked. Each of these three changes, Close, Lock and SetPeriod, also sets SyncStatus to Pending
 * and stamps ModifiedOn and ModifiedBy.
 */
using System;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A company's accounting year. A new year starts ACTIVE; only an active
    /// year can be closed, and a year can then be locked.
    /// </summary>
    public sealed class FinancialYear : BaseEntity
    {
        private FinancialYear() { }

        public FinancialYear(Guid companyId, string name, DateTime startDate, DateTime endDate,
            string deviceId, string performedBy)
        {
            // An end equal to the start is rejected as well as an earlier one.
            if (endDate <= startDate)
                throw new ArgumentException("End date must be after start date.", nameof(endDate));

            CompanyId = companyId;
            Name = name.Trim();
            StartDate = startDate.Date;
            EndDate = endDate.Date;
            Status = FinancialYearStatus.Active;
            DeviceId = deviceId;
            CreatedBy = performedBy;
            ModifiedBy = performedBy;
        }

        public Guid CompanyId { get; private set; }
        public Company Company { get; private set; } = null!;
        public string Name { get; private set; } = string.Empty;
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
        public FinancialYearStatus Status { get; private set; }
        public DateTime? ClosedOn { get; private set; }
        public string? ClosedBy { get; private set; }

        public bool IsActive => Status == FinancialYearStatus.Active;

        /// <summary>
        /// Both ends are inclusive and times are ignored, so any time on the last day of the year
        /// is inside, and the following day is not.
        /// </summary>
        public bool Contains(DateTime date) => date.Date >= StartDate && date.Date <= EndDate;

        public void Close(string closedBy)
        {
            // Anything but an active year throws, so a year can be closed only once, and a locked
            // year cannot be closed.
            if (Status != FinancialYearStatus.Active)
                throw new InvalidDocumentStateException(nameof(FinancialYear), Status.ToString(), "Close");
            Status = FinancialYearStatus.Closed;
            // ClosedOn is a UTC timestamp, unlike the period bounds, which are plain dates.
            ClosedOn = DateTime.UtcNow;
            ClosedBy = closedBy;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = closedBy;
            SyncStatus = SyncStatus.Pending;
        }

        /// <summary>Edit a year's name or dates.</summary>
        public void SetPeriod(string name, DateTime startDate, DateTime endDate, string modifiedBy)
        {
            // Uses the same rule as the constructor. The status is neither checked nor changed
            // here.
            if (endDate <= startDate)
                throw new ArgumentException("End date must be after start date.", nameof(endDate));
            Name = name.Trim();
            StartDate = startDate.Date;
            EndDate = endDate.Date;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
            SyncStatus = SyncStatus.Pending;
        }

        /// <summary>
        /// Lock the year from reopening.
        /// </summary>
        public void Lock(string lockedBy)
        {
            // Sets Locked from any status without checking the current one, and leaves ClosedOn
            // and ClosedBy as they were.
            Status = FinancialYearStatus.Locked;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = lockedBy;
            SyncStatus = SyncStatus.Pending;
        }
    }
}
