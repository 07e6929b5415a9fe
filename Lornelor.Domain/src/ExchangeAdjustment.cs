/*
 * Holds one exchange difference on a supplier's foreign-currency balance. The constructor builds
 * it in one go, refuses only a zero amount and stores the rate, foreign balance, booked amount and
 * difference as passed. SetJournalEntry later links the entry that posts it.
 */
using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// The gain or loss from foreign currency moves while a supplier's invoice
    /// is open, taken when the books are closed or the account paid.
    /// </summary>
    public sealed class ExchangeAdjustment : BaseEntity
    {
        /// <summary>
        /// Leaves every field at its default and skips the zero-amount check, so outside code must
        /// use the public constructor.
        /// </summary>
        private ExchangeAdjustment() { }

        public ExchangeAdjustment(Guid companyId, string documentNumber, Guid supplierId,
            string currency, DateTime adjustmentDate, decimal rate,
            decimal foreignBalance, decimal bookedAmount, decimal amount,
            bool isRealised, string deviceId, string createdBy)
        {
            // Only an exact zero is refused. The sign is kept, so positive and negative
            // differences both pass.
            if (amount == 0)
                throw new ArgumentException("An exchange difference can't be zero.", nameof(amount));

            CompanyId = companyId;
            // The number and currency are stored as passed, without trimming or a blank check.
            DocumentNumber = documentNumber;
            SupplierId = supplierId;
            Currency = currency;
            // Only the calendar date is kept; any time of day is dropped.
            AdjustmentDate = adjustmentDate.Date;
            Rate = rate;
            // The balance, booked amount and difference are not checked against one another, so
            // Amount arrives already worked out by the caller.
            ForeignBalance = foreignBalance;
            BookedAmount = bookedAmount;
            Amount = amount;
            IsRealised = isRealised;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid SupplierId { get; private set; }
        public string Currency { get; private set; } = string.Empty;
        public DateTime AdjustmentDate { get; private set; }
        public decimal Rate { get; private set; }
        public decimal ForeignBalance { get; private set; }
        public decimal BookedAmount { get; private set; }
        public decimal Amount { get; private set; }
        public bool IsRealised { get; private set; }
        public Guid? JournalEntryId { get; private set; }

        /// <summary>
        /// Replaces any earlier link and stamps the change time in UTC.
        /// </summary>
        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
