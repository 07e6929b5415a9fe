/*
 * Holds a schedule for reposting a voucher of one kind and amount at a fixed frequency. The
 * constructor sets company and audit fields, then runs Change, so new and edited schedules get the
 * same normalisation. Made records each generated voucher and steps NextRunOn through
 * RecurringInvoiceCalendar, and Stop switches it off. Every change goes through Touch, which also
 * marks the row Pending for sync.
 */
using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A recurring-voucher template. Every so often the system posts another
    /// account‑to‑account payment or receipt taken from <see cref="SourceNumber"/>,
    /// so the same standing order (a monthly rent claim, an instalment) doesn't
    /// have to be keyed up time and again.
    /// </summary>
    public sealed class RecurringVoucherSchedule : BaseEntity
    {
        private RecurringVoucherSchedule() { }

        public RecurringVoucherSchedule(
            Guid companyId,
            Guid sourceVoucherId,
            string sourceNumber,
            VoucherKind kind,
            string description,
            decimal amount,
            RecurringFrequency frequency,
            DateTime nextRunOn,
            DateTime? endOn,
            string deviceId,
            string createdBy)
        {
            CompanyId = companyId;
            IsActive = true;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
            // Runs last so that Touch stamps ModifiedOn and sets ModifiedBy to the creator.
            // IsActive is set again inside Change.
            Change(sourceVoucherId, sourceNumber, kind, description, amount, frequency, nextRunOn, endOn, createdBy);
        }

        public Guid CompanyId { get; private set; }
        public Guid SourceVoucherId { get; private set; }
        public string SourceNumber { get; private set; } = string.Empty;
        public VoucherKind Kind { get; private set; }
        public string Description { get; private set; } = string.Empty;
        public decimal Amount { get; private set; }

        public RecurringFrequency Frequency { get; private set; }
        public DateTime NextRunOn { get; private set; }
        public DateTime? EndOn { get; private set; }
        public bool IsActive { get; private set; }

        public DateTime? LastRunOn { get; private set; }
        public string LastVoucherNumber { get; private set; }
        public int TimesMade { get; private set; }

        public void Change(Guid sourceVoucherId, string sourceNumber, VoucherKind kind, string description,
                           decimal amount, RecurringFrequency frequency, DateTime nextRunOn,
                           DateTime? endOn, string modifiedBy)
        {
            SourceVoucherId = sourceVoucherId;
            SourceNumber = sourceNumber;
            Kind = kind;
            // Kept to at most 200 characters, so a 250-character description keeps only its first
            // 200.
            Description = description.Length > 200 ? description[..200] : description;
            Amount = amount;
            Frequency = frequency;
            NextRunOn = nextRunOn.Date;
            EndOn = endOn?.Date;
            // Any change reactivates a stopped schedule.
            IsActive = true;
            Touch(modifiedBy);
        }

        /// <summary>Records a generated voucher and rolls the schedule forward
        /// (deactivating it once its end date has passed).</summary>
        public void Made(string voucherNumber, string modifiedBy)
        {
            // Uses the scheduled date rather than the day the voucher was made, so runs stay on
            // the cycle: Monthly due 5 May but made on 9 May records 5 May and next runs on 5
            // June.
            LastRunOn = NextRunOn;
            LastVoucherNumber = voucherNumber;
            TimesMade++;
            NextRunOn = RecurringInvoiceCalendar.AddPeriod(NextRunOn, Frequency);
            // Same strict test as the invoice schedule, so a next run equal to EndOn stays active.
            if (EndOn.HasValue && NextRunOn > EndOn.Value) IsActive = false;
            Touch(modifiedBy);
        }

        public void Stop(string modifiedBy)
        {
            IsActive = false;
            Touch(modifiedBy);
        }

        private void Touch(string modifiedBy)
        {
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
            // Unlike the invoice schedule's methods, every change here also resets SyncStatus, so
            // Change, Made and Stop all mark the row for sync again.
            SyncStatus = SyncStatus.Pending;
        }
    }
}
