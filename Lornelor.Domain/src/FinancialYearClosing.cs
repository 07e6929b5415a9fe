using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// One year's closing: the net profit or loss taken into retained
    /// earnings, and the entry that did it.
    /// </summary>
    public sealed class FinancialYearClosing : BaseEntity
    {
        private FinancialYearClosing() { }

        /// <summary>
        /// NetProfit takes any sign, and journalEntryId may be null.
        /// </summary>
        public FinancialYearClosing(Guid companyId, DateTime yearEnd, decimal netProfit,
            Guid? journalEntryId, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            YearEnd = yearEnd.Date;
            NetProfit = netProfit;
            JournalEntryId = journalEntryId;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }

        /// <summary>The last date of the year being closed.</summary>
        public DateTime YearEnd { get; private set; }

        public decimal NetProfit { get; private set; }
        public Guid? JournalEntryId { get; private set; }
        public bool IsReopened { get; private set; }
        public DateTime? ReopenedOn { get; private set; }

        /// <summary>
        /// Reopened to be corrected.
        /// </summary>
        public void Reopen(DateTime reopenedOn, string modifiedBy)
        {
            // Only the flag and date change. NetProfit and JournalEntryId stay. reopenedOn is
            // stored as given, not cut to a date like YearEnd.
            IsReopened = true;
            ReopenedOn = reopenedOn;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
