using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company;

// The month range Data Export may reach: the first and the last month holding a JournalEntry, a
// SalesInvoice, a PurchaseInvoice or a Voucher, ignoring soft-deleted ones. Master data is not
// month-scoped and does not stretch the range. Permission CanManageCompany.
public sealed record GetDataExportSpanQuery() : IRequest<Result<DataExportSpanDto>>;

public sealed class GetDataExportSpanQueryHandler : IRequestHandler<GetDataExportSpanQuery, Result<DataExportSpanDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetDataExportSpanQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<DataExportSpanDto>> Handle(GetDataExportSpanQuery request, CancellationToken ct)
    {
        // Permission is checked before the company, so a user lacking CanManageCompany is refused
        // even when no company is selected.
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "download all the business's data") is { } denied)
            return Result.Failure<DataExportSpanDto>(denied);
        // This only requires that a company is selected; the id itself is discarded.
        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany<DataExportSpanDto>();

        // Earliest and latest date of each of the four document types; an empty table yields null.
        DateTime? journalMin = await _db.JournalEntries.AsNoTracking().Where(e => !e.IsDeleted).MinAsync(e => (DateTime?)e.EntryDate, ct);
        // The cast to DateTime? is what lets an empty table give null; over non-nullable dates
        // MinAsync and MaxAsync throw on an empty sequence.
        DateTime? journalMax = await _db.JournalEntries.AsNoTracking().Where(e => !e.IsDeleted).MaxAsync(e => (DateTime?)e.EntryDate, ct);
        DateTime? salesMin = await _db.SalesInvoices.AsNoTracking().Where(i => !i.IsDeleted).MinAsync(i => (DateTime?)i.InvoiceDate, ct);
        DateTime? salesMax = await _db.SalesInvoices.AsNoTracking().Where(i => !i.IsDeleted).MaxAsync(i => (DateTime?)i.InvoiceDate, ct);
        DateTime? purchaseMin = await _db.PurchaseInvoices.AsNoTracking().Where(i => !i.IsDeleted).MinAsync(i => (DateTime?)i.InvoiceDate, ct);
        DateTime? purchaseMax = await _db.PurchaseInvoices.AsNoTracking().Where(i => !i.IsDeleted).MaxAsync(i => (DateTime?)i.InvoiceDate, ct);
        DateTime? voucherMin = await _db.Vouchers.AsNoTracking().Where(v => !v.IsDeleted).MinAsync(v => (DateTime?)v.VoucherDate, ct);
        DateTime? voucherMax = await _db.Vouchers.AsNoTracking().Where(v => !v.IsDeleted).MaxAsync(v => (DateTime?)v.VoucherDate, ct);

        var dates = new List<DateTime>();
        foreach (var d in new[] { journalMin, journalMax, salesMin, salesMax, purchaseMin, purchaseMax, voucherMin, voucherMax })
            if (d.HasValue) dates.Add(d.Value);

        // No documents yet: no range.
        if (dates.Count == 0) return Result.Success(new DataExportSpanDto(null, null));

        // Both ends are cut to the 1st of their month, so a latest document at 14:30 on the 20th
        // gives an end of midnight on the 1st.
        return Result.Success(new DataExportSpanDto(
            FirstDayOfMonth(dates.Min()),
            FirstDayOfMonth(dates.Max())));
    }

    /// <summary>
    /// The time is dropped and Kind becomes Unspecified.
    /// </summary>
    internal static DateTime FirstDayOfMonth(DateTime d) => new(d.Year, d.Month, 1);
}
