/*
 * Builds a per-salesman commission statement for one calendar month of the current company. It
 * loads the company's commission settings and their customer-to-salesman map, then runs three
 * no-tracking queries for that month's sales invoices, customer returns and customer receipts.
 * Each configured salesman then gets one line with his sales, the returns and receipts of his
 * mapped customers, his customer count, and his collection flag and percent.
 */
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Read-only — pays nobody.
/// </summary>
public sealed class GetCommissionStatementQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetCommissionStatementQuery, Result<IReadOnlyList<CommissionLine>>>
{
    public async Task<Result<IReadOnlyList<CommissionLine>>> Handle(GetCommissionStatementQuery request, CancellationToken ct)
    {
        // With no company in the tenant scope, the handler returns the MissingCompany failure
        // before any database access.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<CommissionLine>>();
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        var cfg = options.SalesCommission;
        // The window is half-open, from the first of the requested month up to but not including
        // the first of the next; a December request rolls over to January of the following year.
        var from = new DateTime(request.Month.Year, request.Month.Month, 1);
        var to = from.AddMonths(1);
        // A null map becomes empty, so only invoices with their own salesman are picked up, and
        // returns and receipts match nothing.
        var map = cfg.CustomerSalesman ?? new();
        var customers = map.Keys.ToList();

        // the invoice's own salesman wins, else the map
        var sales = (await db.SalesInvoices.AsNoTracking().Where(i => i.CompanyId == companyId && !i.IsDeleted
            && (i.SalesmanId != null || (i.CustomerId != null && customers.Contains(i.CustomerId.Value)))
            && i.InvoiceDate >= from && i.InvoiceDate < to && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => new { i.CustomerId, i.SalesmanId, Net = i.SubTotal - i.DiscountAmount }).ToListAsync(ct))
            .Select(i => new { i.Net, Salesman = i.SalesmanId ?? (i.CustomerId != null && map.TryGetValue(i.CustomerId.Value, out var m) ? (Guid?)m : null) })
            .ToList();
        // a customer's RETURNS are reversed against his salesman's customers
        var returns = await db.CustomerReturns.AsNoTracking().Where(r => r.CompanyId == companyId && !r.IsDeleted
            && customers.Contains(r.CustomerId) && r.ReturnDate >= from && r.ReturnDate < to && r.Status != DocumentStatus.Cancelled)
            .Select(r => new { r.CustomerId, Net = r.TotalAmount - r.TaxAmount - r.RoundOffAmount }).ToListAsync(ct);
        // receipts (collections)
        var receipts = await db.CustomerReceipts.AsNoTracking().Where(r => r.CompanyId == companyId && !r.IsDeleted
                && customers.Contains(r.CustomerId) && r.ReceiptDate >= from && r.ReceiptDate < to)
                .Select(r => new { r.CustomerId, r.Amount }).ToListAsync(ct);

        // Lines follow the order of cfg.Salesmen; a salesman with no activity still gets a line of
        // zeros, and an invoice whose salesman is not in that list lands on no line.
        var lines = (cfg.Salesmen ?? []).Select(s =>
        {
            // Returns and receipts reach a salesman only through this customer set, never through
            // an invoice's own salesman.
            var mine = map.Where(kv => kv.Value == s.EmployeeId).Select(kv => kv.Key).ToHashSet();
            // The line's base (sales less returns) goes negative when returns exceed sales.
            var sold = sales.Where(x => x.Salesman == s.EmployeeId).Sum(x => x.Net);
            var returned = returns.Where(x => mine.Contains(x.CustomerId)).Sum(x => x.Net);
            var collected = receipts.Where(x => mine.Contains(x.CustomerId)).Sum(x => x.Amount);
            return new CommissionLine(s.EmployeeId, s.Name, mine.Count, sold, returned, collected, s.OnCollections, s.Percent);
        }).ToList();
        return Result.Success<IReadOnlyList<CommissionLine>>(lines);
    }
}
