/*
 * Builds a per-customer sales report for the current company. Handle returns a failure when no
 * company is in scope or the report gate refuses, otherwise fetches posted invoices in the date
 * range, groups them in memory by customer and sums sales, cost, profit and tax, largest net sales
 * first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetSalesByCustomerQueryHandler
    : IRequestHandler<GetSalesByCustomerQuery, Result<IReadOnlyList<SalesByCustomerRowDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetSalesByCustomerQueryHandler(IApplicationDbContext context) { _context = context; }

    public async Task<Result<IReadOnlyList<SalesByCustomerRowDto>>> Handle(
        GetSalesByCustomerQuery request,
        CancellationToken cancellationToken)
    {
        // With no company in scope, no query runs at all.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<SalesByCustomerRowDto>>();

        var gate = Auth.Roles.ReportGate.Refuses("SalesByCustomer", "Sales by Customer");
        // A non-null gate value is the refusal reason, passed straight into the failure result.
        if (gate != null) return Result.Failure<IReadOnlyList<SalesByCustomerRowDto>>(gate);

        var from = await Auth.Roles.ReportGate.FromAsync(_context, companyId, request.FromDate, cancellationToken);
        var hideCost = Auth.Roles.ReportGate.HidesCosts; // gross profit is cost maths

        // Only non-deleted invoices that are neither Draft nor Void count toward the report.
        var query = _context.SalesInvoices
            .AsNoTracking()
            .Where(i =>
                i.CompanyId == companyId &&
                !i.IsDeleted &&
                i.Status != Lornelor.Domain.Enums.DocumentStatus.Draft &&
                i.Status != Lornelor.Domain.Enums.DocumentStatus.Void);

        if (from.HasValue)
            query = query.Where(i => i.InvoiceDate >= from.Value.Date);

        if (request.ToDate.HasValue)
            query = query.Where(i => i.InvoiceDate <= request.ToDate.Value.Date);

        // Each invoice's sales figure is net of its discount, so a subtotal of 100 with a discount
        // of 10 gives 90.
        var raw = await query
            .Select(i => new
            {
                i.CustomerId,
                i.CustomerName,
                SubTotal = i.SubTotal - i.DiscountAmount,
                i.CostOfGoodsSold,
                i.TaxAmount
            })
            .ToListAsync(cancellationToken);

        // Grouping runs in memory after the fetch; blank customer names share the "Walk-in / Cash"
        // label, and one customer id stored under two names gives two rows.
        var rows = raw
            .GroupBy(i => new
            {
                CustomerId = i.CustomerId,
                Name = string.IsNullOrWhiteSpace(i.CustomerName) ? "Walk-in / Cash" : i.CustomerName
            })
            .Select(g =>
            {
                var sales = g.Sum(i => i.SubTotal);
                var cos = g.Sum(i => i.CostOfGoodsSold);
                var tax = g.Sum(i => i.TaxAmount);
                // When costs are hidden, cost and gross profit are both sent as 0 rather than left
                // out.
                return hideCost
                    ? new SalesByCustomerRowDto(g.Key.CustomerId, g.Key.Name, g.Count(), sales, 0, 0, tax)
                    : new SalesByCustomerRowDto(g.Key.CustomerId, g.Key.Name, g.Count(), sales, cos, sales - cos, tax);
            })
            .OrderByDescending(r => r.NetSales)
            .ToList();

        return Result.Success<IReadOnlyList<SalesByCustomerRowDto>>(rows);
    }
}
