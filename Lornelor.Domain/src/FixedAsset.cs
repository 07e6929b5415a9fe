using System;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A fixed asset the business owns. Depreciation is the only thing that
    /// reduces it: it spreads the cost less residual value over the years of
    /// use, on the Straight-line or the Reducing-balance method, until only the
    /// residual value is left.
    /// Book value = Cost − accumulated depreciation.
    /// </summary>
    public sealed class FixedAsset : BaseEntity
    {
        private FixedAsset() { }

        public FixedAsset(Guid companyId, string name, DateTime acquisitionDate, decimal cost,
            int usefulLifeYears, string deviceId, string createdBy,
            FixedAssetGroup group = FixedAssetGroup.MachineryAndEquipment)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Asset name is required.", nameof(name));
            // Zero cost is allowed. SetDetails then forces residual to zero as well, so nothing
            // can be depreciated.
            if (cost < 0) throw new ArgumentException("Cost cannot be negative.", nameof(cost));
            // Zero is allowed. Straight-line then gives a monthly figure of zero.
            if (usefulLifeYears < 0)
                throw new ArgumentException("Useful life cannot be negative.", nameof(usefulLifeYears));

            CompanyId = companyId;
            Name = name.Trim();
            AcquisitionDate = acquisitionDate.Date;
            Cost = cost;
            UsefulLifeYears = usefulLifeYears;
            Group = group;
            // Starts at zero. Depreciation already on the register goes in through
            // SetOpeningDepreciation.
            AccumulatedDepreciation = 0;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string Name { get; private set; } = string.Empty;
        public FixedAssetGroup Group { get; private set; } = FixedAssetGroup.MachineryAndEquipment;
        public DateTime AcquisitionDate { get; private set; }
        public decimal Cost { get; private set; }
        public int UsefulLifeYears { get; private set; }

        /// <summary>
        /// What kind of asset this is, so its value can be told off within its
        /// class on the balance sheet. Unset assets group under Machinery and
        /// equipment until the owner classifies them.
        /// </summary>
        public void SetGroup(FixedAssetGroup group, string modifiedBy)
        {
            Group = group;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
        public decimal AccumulatedDepreciation { get; private set; }

        /// <summary>
        /// The label on the asset tag and in the register (FA-000001).
        /// </summary>
        public string? Code { get; private set; }

        /// <summary>
        /// The method depreciation is spread by. Straight-line lets an asset
        /// land exactly on its residual value; reducing balance makes that
        /// residual a floor the rate stops just short of.
        /// </summary>
        public DepreciationMethod Method { get; private set; }

        /// <summary>
        /// The rate the reducing-balance method uses.
        /// </summary>
        public decimal RatePercent { get; private set; }

        public decimal ResidualValue { get; private set; }

        /// <summary>
        /// The month through which depreciation has been counted. Null on an
        /// asset that hasn't been depreciated yet — its first month due is the
        /// month it was bought.
        /// </summary>
        public DateTime? DepreciatedThrough { get; private set; }

        public decimal OpeningDepreciation { get; private set; }

        public void SetCode(string code) => Code = code;

        /// <summary>
        /// The lifetime figures the depreciation runs off, on either method.
        /// </summary>
        public void SetDetails(string name, int usefulLifeYears, DepreciationMethod method,
            decimal ratePercent, decimal residualValue, string modifiedBy)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Asset name is required.", nameof(name));
            // RatePercent is a yearly rate from 0 to 100. Residual is capped at Cost so Cost −
            // Residual is never negative.
            if (usefulLifeYears < 0 || ratePercent < 0 || ratePercent > 100
                || residualValue < 0 || residualValue > Cost)
                throw new ArgumentException(
                    "Useful life, rate and residual value must be sensible.");
            Name = name.Trim();
            UsefulLifeYears = usefulLifeYears;
            Method = method;
            RatePercent = ratePercent;
            ResidualValue = residualValue;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// The depreciation already on the register, and the month it was
        /// counted to — the months since then are due.
        /// </summary>
        public void SetOpeningDepreciation(decimal amount, DateTime? countedThrough)
        {
            // Keeps AccumulatedDepreciation between zero and Cost − Residual, so BookValue never
            // starts below the residual.
            if (amount < 0 || amount > Cost - ResidualValue)
                throw new ArgumentException(
                    "Depreciation to date can't be below zero or more than the cost less residual value.");
            OpeningDepreciation = amount;
            AccumulatedDepreciation = amount;
            // Cut to the first of the month, so any day given counts that whole month as done.
            DepreciatedThrough = countedThrough.HasValue
                ? new DateTime(countedThrough.Value.Year, countedThrough.Value.Month, 1)
                : null;
        }

        /// <summary>The first month with depreciation still owed on it.</summary>
        public DateTime FirstMonthDue => DepreciatedThrough.HasValue
            ? DepreciatedThrough.Value.AddMonths(1)
            : new DateTime(AcquisitionDate.Year, AcquisitionDate.Month, 1);

        /// <summary>
        /// What the months from the first one due up to and including the
        /// given month come to, and how many months that is.
        /// </summary>
        public (decimal Amount, int Months) DueThrough(DateTime throughMonth)
        {
            // Day dropped so the loop compares first-of-month dates, like FirstMonthDue.
            var last = new DateTime(throughMonth.Year, throughMonth.Month, 1);
            decimal amount = 0;
            int months = 0;
            // If throughMonth is before FirstMonthDue, the loop never runs and (0, 0) comes back.
            // Nothing is recorded; this only works the figure out.
            for (var month = FirstMonthDue; month <= last; month = month.AddMonths(1))
            {
                // What is left after the months already added in this call.
                var remaining = RemainingDepreciableValue - amount;
                // Stops counting months once the asset is fully written down, so Months can be
                // fewer than the months in the range.
                if (remaining <= 0)
                    break;
                // Reducing balance works each month off the book value less what this call has
                // added. At 24%, 10,000 gives 200.00, then 9,800 gives 196.00.
                var due = Method == DepreciationMethod.ReducingBalance
                    ? decimal.Round((BookValue - amount) * RatePercent / 100m / 12m, 2)
                    : MonthlyDepreciation;
                // Min keeps the last month from overshooting. 1,000 over 3 years rounds to 27.78;
                // after 35 months, 972.30 is done and the 36th month is cut to 27.70.
                amount += Math.Min(due, remaining);
                months++;
            }
            return (amount, months);
        }

        public bool IsDisposed { get; private set; }
        public DateTime? DisposedOn { get; private set; }

        /// <summary>
        /// Where the asset is kept, which department owns it, and who is
        /// answerable for it. Nullable so an asset can be registered without
        /// filling them in.
        /// </summary>
        public string? Location { get; private set; }
        public string? Department { get; private set; }
        public string? Custodian { get; private set; }

        public void SetClassification(string? location, string? department, string? custodian,
            string modifiedBy)
        {
            // Blank values are stored as null.
            Location = string.IsNullOrWhiteSpace(location) ? null : location.Trim();
            Department = string.IsNullOrWhiteSpace(department) ? null : department.Trim();
            Custodian = string.IsNullOrWhiteSpace(custodian) ? null : custodian.Trim();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>The supplier it was bought on an account from, if any.</summary>
        public Guid? SupplierId { get; private set; }

        public Guid? PurchaseJournalEntryId { get; private set; }

        /// <summary>
        /// Bought on credit: the supplier account is what owes for it.
        /// </summary>
        public void BoughtOnCreditFrom(Guid supplierId)
        {
            // Only records the supplier. No journal entry is made here.
            SupplierId = supplierId;
        }

        public void SetPurchaseJournalEntry(Guid journalEntryId)
        {
            PurchaseJournalEntryId = journalEntryId;
        }

        /// <summary>What's left of the asset on the books now.</summary>
        public decimal BookValue => Cost - AccumulatedDepreciation;

        /// <summary>
        /// The month's depreciation on its own, before we work out what we
        /// still can take off. Straight-line splits Cost less residual
        /// value evenly across the years of use, so adding it up over a
        /// whole lifetime lands exactly on Cost − Residual. Reducing
        /// balance takes a rate percentage off what's left instead, so it
        /// is computed as it's due and never floors itself — the residual
        /// value stops a recording that would go past it.
        /// </summary>
        public decimal MonthlyDepreciation
        {
            get
            {
                // Rounded to 2 places each month. Book value 10,000 at 20% gives 10,000 × 20 / 100
                // / 12 = 166.67.
                if (Method == DepreciationMethod.ReducingBalance)
                    return decimal.Round(BookValue * RatePercent / 100m / 12m, 2);
                // Avoids dividing by zero when no useful life is set.
                if (UsefulLifeYears <= 0)
                    return 0;
                // Cost 10,000, residual 1,000 over 5 years gives 9,000 / 60 = 150.00.
                return decimal.Round((Cost - ResidualValue) / (UsefulLifeYears * 12m), 2);
            }
        }

        /// <summary>
        /// What can still be depreciated before the asset is written down to
        /// its residual value.
        /// </summary>
        public decimal RemainingDepreciableValue =>
            Math.Max(0, Cost - ResidualValue - AccumulatedDepreciation);

        /// <summary>
        /// Books this month's depreciation against the asset — normally
        /// <see cref="MonthlyDepreciation"/>, but a figure chosen by hand when
        /// the useful life only went in roughly. Never takes the asset below
        /// its residual value.
        /// </summary>
        public void RecordDepreciation(decimal amount, DateTime throughMonth, string modifiedBy)
        {
            // The amount checks run first, so a rejected amount leaves DepreciatedThrough
            // unchanged.
            RecordDepreciation(amount, modifiedBy);
            DepreciatedThrough = new DateTime(throughMonth.Year, throughMonth.Month, 1);
        }

        /// <summary>
        /// This overload leaves DepreciatedThrough alone, so the same months still show as due in
        /// DueThrough.
        /// </summary>
        public void RecordDepreciation(decimal amount, string modifiedBy)
        {
            if (amount <= 0)
                throw new ArgumentException("Depreciation amount must be greater than zero.", nameof(amount));
            // The limit is RemainingDepreciableValue, which keeps BookValue at or above
            // ResidualValue.
            if (amount > RemainingDepreciableValue)
                throw new InvalidOperationException(
                    "Depreciation would take the asset below zero book value.");

            AccumulatedDepreciation += amount;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
        /// <summary>
        /// Reverses depreciation that was booked in error, and steps the month
        /// it is counted through back a month so it can be booked again.
        /// </summary>
        public void UndoDepreciation(decimal amount, DateTime month, string modifiedBy)
        {
            // AccumulatedDepreciation can never go below zero.
            if (amount <= 0 || amount > AccumulatedDepreciation)
                throw new InvalidOperationException(
                    "That is more depreciation than the asset has.");
            AccumulatedDepreciation -= amount;
            // Undoing month M sets DepreciatedThrough to M − 1. Before the purchase month it
            // becomes null, so FirstMonthDue goes back to the month the asset was bought.
            var earlier = new DateTime(month.Year, month.Month, 1).AddMonths(-1);
            DepreciatedThrough = earlier < new DateTime(
                AcquisitionDate.Year, AcquisitionDate.Month, 1) ? null : earlier;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Stamps the disposal only. Cost and accumulated depreciation stay as they were.
        /// </summary>
        public void Dispose(DateTime disposedOn, string modifiedBy)
        {
            IsDisposed = true;
            DisposedOn = disposedOn.Date;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
