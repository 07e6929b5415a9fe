namespace Lornelor.Application.Features.Vouchers;

using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

/// <summary>One voucher for editing: the header, its settlement allocations, and — for a
/// journal — its account legs.</summary>
public record GetVoucherByIdQuery(Guid VoucherId) : IRequest<Result<VoucherDetailDto>>;

/// <summary>Loads the aggregate with its lines in a single query (lines are owned by the
/// aggregate). The cash/bank account is read from the voucher itself; the two-leg legs are
/// shown only for journals. The payee, method, splits and tax snapshot fields carry straight
/// through, so opening an existing split or tax voucher does not lose them.</summary>
public sealed class GetVoucherByIdQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetVoucherByIdQuery, Result<VoucherDetailDto>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<VoucherDetailDto>> Handle(GetVoucherByIdQuery request, CancellationToken cancellationToken)
    {
        // Without a company in scope nothing is queried at all.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<VoucherDetailDto>();
        }

        // The company and soft-delete filters mean a voucher of another company or a deleted one
        // reads as not found, and both give the same failure. No tracking, since nothing is saved.
        var voucher = await _context.Vouchers
            .AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == request.VoucherId && x.CompanyId == companyId && !x.IsDeleted, cancellationToken);
        if (voucher is null)
        {
            return Result.Failure<VoucherDetailDto>("Voucher not found.");
        }

        // Included lines come back in no set order, so they are sorted to keep allocations, legs
        // and splits in entry order.
        var lines = voucher.Lines.OrderBy(l => l.LineNumber).ToList();

        // The account this opening balance sets up — the customer for a receipt, the supplier for
        // a payment. null for any other voucher.
        var openingOf = voucher.Kind is VoucherKind.Receipt or VoucherKind.Payment && voucher.Mode == VoucherMode.SingleEntry
            ? (voucher.Party == VoucherParty.Customer ? voucher.CustomerId : voucher.Party == VoucherParty.Supplier ? voucher.SupplierId : null)
            : null;
        // An opening-balance line is matched only by its exact text "Opening balance" and is
        // reported against the party account itself, not a document. A line with other text drops
        // out of the allocations and lands in the total instead. Example: lines of 100 against an
        // invoice, 50 opening and 30 other give allocations of 150 and a total of 30.
        var allocations = lines
            .Where(l => (l.SalesInvoiceId ?? l.PurchaseInvoiceId).HasValue)
            .Select(l => new VoucherAllocationDto((l.SalesInvoiceId ?? l.PurchaseInvoiceId)!.Value, l.DocumentNumber!, l.Amount))
            .Concat(lines
                .Where(l => l.LinkedRecordId.HasValue && l.SalesInvoiceId is null && l.PurchaseInvoiceId is null
                            && openingOf.HasValue && l.DocumentNumber == "Opening balance")
                .Select(l => new VoucherAllocationDto(openingOf!.Value, l.DocumentNumber!, l.Amount)))
            .ToList();

        // The account legs of a journal — empty for every other voucher kind.
        var journalLines = voucher.Kind == VoucherKind.Journal
            ? lines.Where(l => l.AccountId.HasValue)
                .Select(l => new VoucherJournalLineDto(
                    l.AccountId!.Value, l.AccountCode!, l.AccountName!,
                    l.DebitAmount, l.CreditAmount, l.Narration, l.CostCentreId))
                .ToList()
            : new List<VoucherJournalLineDto>();

        // The correspondent account of the voucher, taken from the slot its kind of party uses.
        var partyAccountId = voucher.Party switch
        {
            VoucherParty.Customer => voucher.CustomerId,
            VoucherParty.Supplier => voucher.SupplierId,
            VoucherParty.Account => voucher.AccountId,
            VoucherParty.Employee => voucher.EmployeeId,
            _ => (Guid?)null,
        };

        // The linked record these kinds carry in the party slot opposite to the voucher's party.
        var salaryRecordId = voucher.Kind is VoucherKind.InterCompanyRecharge or VoucherKind.InterCompanyAdjustment
            ? (voucher.Party == VoucherParty.Customer ? voucher.SupplierId : voucher.CustomerId)
            : null;

        // A salary posting's expense account (the account slot).
        var accountId = voucher.Kind == VoucherKind.SalaryPosting ? voucher.AccountId : (Guid?)null;

        // Splits exist only for receipts or payments against an account, expense claims and the
        // inter-company kinds. Every line carrying an account counts.
        var splits = (voucher.Kind is VoucherKind.Receipt or VoucherKind.Payment && voucher.Party == VoucherParty.Account)
                 || voucher.Kind is VoucherKind.ExpenseClaim or VoucherKind.InterCompanyRecharge or VoucherKind.InterCompanyAdjustment or VoucherKind.InterCompanyReversal
            ? lines.Where(l => l.AccountId.HasValue)
                .Select(l => new VoucherSplitDto(
                    l.AccountId!.Value, l.AccountCode, l.AccountName, l.Amount, l.Narration, l.CostCentreId))
                .ToList()
            : new List<VoucherSplitDto>();

        // A single-entry voucher totals the amounts of its linked-record lines that are neither
        // invoice settlements nor the opening balance. A journal's legs have no such single total.
        var total = voucher.Mode == VoucherMode.SingleEntry
            ? lines.Where(l => l.LinkedRecordId.HasValue && l.SalesInvoiceId is null && l.PurchaseInvoiceId is null
                               && !(openingOf.HasValue && l.DocumentNumber == "Opening balance")).Sum(l => l.Amount)
            : 0m;

        // Arguments are positional, and several adjacent ones share a type such as Guid?. A swap
        // in the order still compiles but silently mislabels fields.
        return Result.Success(new VoucherDetailDto(
            voucher.Id, voucher.VoucherNumber, voucher.Kind, voucher.Mode, voucher.VoucherDate,
            voucher.Party, partyAccountId, voucher.CashBankAccountId, voucher.Amount,
            voucher.Reference, voucher.Narration, voucher.IsCancelled, allocations, journalLines,
            voucher.PaymentMethod, voucher.PayeeName, splits, total, voucher.Revision,
            voucher.CancelReason,
            voucher.WithholdingAmount, voucher.CostCentreId, voucher.WithholdingSection, voucher.WithholdingExemption,
            voucher.ChequeDate, voucher.ChequeBank, voucher.SalesTax, voucher.ReverseOn,
            salaryRecordId, accountId, voucher.EmployeeId, voucher.SettlesVoucherId, voucher.DiscountAmount,
            voucher.Tag, voucher.PayeeAtlStatus, voucher.PayeeAtlCheckedAt, voucher.PayeeAtlListDate,
            voucher.SalesTaxWithheld, voucher.SalesTaxWithholdingBasis));
    }
}
