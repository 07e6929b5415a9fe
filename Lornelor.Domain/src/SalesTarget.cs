using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    ///   A sales officer's monthly budget, per product or per item group (a
    ///   group target sums every product matching the group name) - rundown
    ///   "Sales Target". Achievement is computed live from posted invoices
    ///   that month.
    /// </summary>
    public sealed class SalesTarget : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public DateTime Month { get; private set; }
        public Guid EmployeeId { get; private set; }
        public Guid? ProductId { get; private set; }

        /// <summary>Target a whole item group (product class system name) instead
        /// of one product. ProductId wins when both are set.</summary>
        public string? ItemGroup { get; private set; }
        public decimal TargetValue { get; private set; }
        public decimal TargetQuantity { get; private set; }

        private SalesTarget() { }
        public SalesTarget(Guid companyId, DateTime month, Guid employeeId, string? deviceId, string createdBy)
        {
            CompanyId = companyId;
            // Normalised to the first day of the month with no time, so any date in March becomes
            // 1 March and all targets for a month share one key.
            Month = new DateTime(month.Year, month.Month, 1);
            EmployeeId = employeeId;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void Update(Guid? productId, string? itemGroup, decimal targetValue, decimal targetQuantity, string modifiedBy)
        {
            ProductId = productId;
            // When a product is given, the item group is dropped, so a row never carries both. A
            // blank group with no product leaves both null.
            ItemGroup = productId == null && !string.IsNullOrWhiteSpace(itemGroup) ? itemGroup.Trim() : null;
            // Value and quantity are stored as given, with no sign or range check.
            TargetValue = targetValue;
            TargetQuantity = targetQuantity;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }
    }
}
