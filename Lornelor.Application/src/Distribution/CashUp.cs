/*
 * Builds a per-user cash-up report for one day. After a permission check and a company lookup,
 * three queries load receipts, cash sales and collector remittances dated before the following
 * midnight, each flagged with whether it falls on the requested day. The report itself is
 * assembled in memory. Earlier rows form each person's opening balance, and same-day rows fill the
 * day's columns.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

public sealed record GetCashUpQuery(DateTime Date) : IRequest<Result<IReadOnlyList<CashUpRowDto>>>;

public sealed class GetCashUpQueryHandler : IRequestHandler<GetCashUpQuery, Result<IReadOnlyList<CashUpRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetCashUpQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<CashUpRowDto>>> Handle(GetCashUpQuery request, CancellationToken ct)
    {
        // The permission check runs before the company check, and either failure returns before
        // any query runs.
        var denied = PermissionGuard.Deny(_currentUser, "CanViewReports", "see this report");
        if (denied != null) return Result.Failure<IReadOnlyList<CashUpRowDto>>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<CashUpRowDto>>();

        // Dropping the time gives a one-day window, so 5 March 14:30 gives day = 5 March 00:00 and
        // next = 6 March 00:00.
        var day = request.Date.Date;
        var next = day.AddDays(1);

        var receipts = await _db.CustomerReceipts.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.CollectedByUserId != null && r.ReceiptDate < next)
            .Select(r => new { User = r.CollectedByUserId!.Value, r.Amount, r.PaymentMode, Today = r.ReceiptDate >= day })
            .ToListAsync(ct);

        // Only cash invoices, or till sales paid with cash, are counted, and drafts and cancelled
        // invoices are skipped. A split till sale of 30 cash and 70 card counts 30. If all three
        // tenders sum to zero, the full total is counted.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.CollectedByUserId != null
                        && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft
                        && (i.PaymentMode == InvoicePaymentMode.Cash
                            || (i.IsPosSale && i.PosPaymentMethod == PosPaymentMethod.Cash))
                        && i.InvoiceDate < next)
            // Of a till sale split across tenders, only its cash part is cash.
            .Select(i => new { User = i.CollectedByUserId!.Value, TotalAmount = i.IsPosSale && i.PosCashPaid + i.PosCardPaid + i.PosWalletPaid > 0 ? i.PosCashPaid : i.TotalAmount, Today = i.InvoiceDate >= day })
            .ToListAsync(ct);

        var remitted = await _db.CollectorRemittances.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.RemittanceDate < next)
            .Select(r => new { User = r.CollectorUserId, r.Amount, Today = r.RemittanceDate >= day })
            .ToListAsync(ct);

        // Users are gathered from all three sources and deduplicated, so someone who only remitted
        // still gets a row.
        var people = receipts.Select(r => r.User).Concat(sales.Select(s => s.User))
                             .Concat(remitted.Select(r => r.User)).Distinct().ToList();
        var names = await _db.Users.AsNoTracking().Where(u => people.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // The opening balance is earlier cash receipts plus earlier cash sales minus earlier
        // remittances. For example, 500 + 200 − 600 = 100.
        decimal Net(Guid p) =>
            receipts.Where(r => r.User == p && !r.Today && r.PaymentMode == InvoicePaymentMode.Cash).Sum(r => r.Amount)
            + sales.Where(s => s.User == p && !s.Today).Sum(s => s.TotalAmount)
            - remitted.Where(r => r.User == p && !r.Today).Sum(r => r.Amount);

        // Names fall back to "User", and a negative opening is shown as 0. Receipts not paid in
        // cash go to the bank column, but the count includes receipts of every mode. A row is
        // dropped when all five amounts are zero, even if its count is not.
        var rows = people.Select(p => new CashUpRowDto(
                p,
                names.GetValueOrDefault(p) ?? "User",
                Math.Max(0m, Net(p)),
                sales.Where(s => s.User == p && s.Today).Sum(s => s.TotalAmount),
                receipts.Where(r => r.User == p && r.Today && r.PaymentMode == InvoicePaymentMode.Cash).Sum(r => r.Amount),
                receipts.Where(r => r.User == p && r.Today && r.PaymentMode != InvoicePaymentMode.Cash).Sum(r => r.Amount),
                remitted.Where(r => r.User == p && r.Today).Sum(r => r.Amount),
                receipts.Count(r => r.User == p && r.Today)))
            .Where(r => r.Opening != 0 || r.CashSales != 0 || r.CashCollected != 0 || r.BankCollected != 0 || r.HandedIn != 0)
            .OrderBy(r => r.Name).ToList();

        return Result.Success<IReadOnlyList<CashUpRowDto>>(rows);
    }
}
