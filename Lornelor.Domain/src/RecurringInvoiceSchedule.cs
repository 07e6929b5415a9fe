/*
 * Holds a schedule for reissuing a sales invoice at a fixed frequency and works out its run dates.
 * The schedule keeps the next run date, an optional end date and the last invoice made. After each
 * issue, MarkGenerated asks RecurringInvoiceCalendar for the following date and switches the
 * schedule off once that date passes the end. Dates are stored as midnight values, and both a new
 * schedule and Update leave it active.
 */
using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A recurring-invoice template. Every so often the system issues another
    /// sales invoice copied from <see cref="SourceInvoiceId"/> (rent, repeat
    /// orders, an annual service charge…).
    /// </summary>
    public sealed class RecurringInvoiceSchedule : BaseEntity
    {
        private RecurringInvoiceSchedule() { }

        public RecurringInvoiceSchedule(
            Guid companyId,
            Guid sourceInvoiceId,
            Guid customerId,
            Guid warehouseId,
            RecurringFrequency frequency,
            DateTime nextRunOn,
            bool autoConfirm,
            int creditDays,
            DateTime? endOn,
            string deviceId,
            string createdBy)
        {
            CompanyId = companyId;
            SourceInvoiceId = sourceInvoiceId;
            CustomerId = customerId;
            WarehouseId = warehouseId;
            Frequency = frequency;
            NextRunOn = nextRunOn.Date;
            AutoConfirm = autoConfirm;
            // Negative credit days are clamped, so -5 is stored as 0.
            CreditDays = Math.Max(0, creditDays);
            EndOn = endOn?.Date;
            IsActive = true;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid SourceInvoiceId { get; private set; }
        public Guid CustomerId { get; private set; }
        public Guid WarehouseId { get; private set; }
        public RecurringFrequency Frequency { get; private set; }

        public DateTime NextRunOn { get; private set; }
        public DateTime? EndOn { get; private set; }
        public bool AutoConfirm { get; private set; }
        public bool IsActive { get; private set; }
        public int CreditDays { get; private set; }

        public DateTime? LastOccurrenceOn { get; private set; }
        public Guid? LastGeneratedInvoiceId { get; private set; }

        public void Update(
            Guid customerId,
            Guid warehouseId,
            RecurringFrequency frequency,
            DateTime nextRunOn,
            bool autoConfirm,
            int creditDays,
            DateTime? endOn,
            string modifiedBy)
        {
            CustomerId = customerId;
            WarehouseId = warehouseId;
            Frequency = frequency;
            NextRunOn = nextRunOn.Date;
            AutoConfirm = autoConfirm;
            CreditDays = Math.Max(0, creditDays);
            EndOn = endOn?.Date;
            // Editing a schedule also resumes it, even one that Deactivate or MarkGenerated had
            // switched off.
            IsActive = true;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public void Deactivate(string modifiedBy)
        {
            IsActive = false;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Records that an invoice was issued and rolls the schedule
        /// forward (deactivating it when its end date has passed).</summary>
        public void MarkGenerated(DateTime occurrenceOn, Guid invoiceId, string modifiedBy)
        {
            LastOccurrenceOn = occurrenceOn.Date;
            LastGeneratedInvoiceId = invoiceId;
            // The next date is counted from the occurrence passed in, not from the previous
            // NextRunOn, so a late run shifts the cycle: Monthly issued on 10 March next runs on
            // 10 April.
            NextRunOn = RecurringInvoiceCalendar.AddPeriod(occurrenceOn.Date, Frequency);
            // The strict comparison keeps a next run that lands exactly on EndOn active. For
            // example, EndOn 30 June with NextRunOn 30 June stays active.
            if (EndOn.HasValue && NextRunOn > EndOn.Value)
                IsActive = false;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Also strict: an occurrence dated on EndOn itself has not ended; only later days have.
        /// </summary>
        public bool HasEnded(DateTime occurrenceOn)
            => EndOn.HasValue && occurrenceOn.Date > EndOn.Value.Date;
    }

    /// <summary>
    /// Stateless date arithmetic shared with RecurringVoucherSchedule, and every result is a
    /// midnight value. AddMonths clamps to the month's last day, so Monthly from 31 January gives
    /// 28 or 29 February, and later periods then run from that day. An unlisted frequency falls
    /// back to one month.
    /// </summary>
    public static class RecurringInvoiceCalendar
    {
        /// <summary>The next invoice date after one issued on <paramref name="from"/>.</summary>
        public static DateTime AddPeriod(DateTime from, RecurringFrequency frequency) => frequency switch
        {
            RecurringFrequency.Weekly    => from.Date.AddDays(7),
            RecurringFrequency.Monthly   => from.Date.AddMonths(1),
            RecurringFrequency.Quarterly => from.Date.AddMonths(3),
            RecurringFrequency.Yearly    => from.Date.AddYears(1),
            _ => from.Date.AddMonths(1)
        };

        /// <summary>Default first run: one period after the source invoice date.</summary>
        public static DateTime DefaultNextRun(DateTime invoiceDate, RecurringFrequency frequency)
            => AddPeriod(invoiceDate.Date, frequency);
    }
}
