using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

internal sealed partial class VoucherPosting
{
    internal sealed partial record Plan
    {
        /// <summary>
        /// Zero unless set in an initializer, and NetCash then deducts only the two withheld
        /// amounts.
        /// </summary>
        public decimal Discount { get; init; }

        public DateTime? ChequeDate { get; init; }

        public string? ChequeBank { get; init; }

        /// <summary>
        /// Not deducted in NetCash, unlike SalesTaxWithheld, so it leaves the cash figure
        /// unchanged.
        /// </summary>
        public decimal SalesTax { get; init; }

        public DateTime? ReverseOn { get; init; }

        public Guid? CounterPartyId { get; init; }

        public string? CounterPartyName { get; init; }

        public Guid? EmployeeId { get; init; }

        public Guid? SettlesVoucherId { get; init; }

        public string? PayeeAtlStatus { get; init; }

        public DateTime? PayeeAtlCheckedAt { get; init; }

        public DateTime? PayeeAtlListDate { get; init; }

        /// <summary>
        /// Deducted in NetCash with Withholding and Discount: Amount 1000, withholding 50, discount
        /// 20 and 30 here nets 900.
        /// </summary>
        public decimal SalesTaxWithheld { get; init; }

        public string? SalesTaxWithholdingBasis { get; init; }

        /// <summary>
        /// What the bank account gives up when the voucher is cut: the amount
        /// less the withholding, the discount and the sales tax withheld.
        /// </summary>
        public decimal NetCash => Amount - Withholding - Discount - SalesTaxWithheld;
    }
}
