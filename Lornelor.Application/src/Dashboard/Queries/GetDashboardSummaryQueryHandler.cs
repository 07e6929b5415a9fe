/*
 * Builds the company dashboard summary: sales and purchase totals for today, the month and the
 * year, receivables and payables, overdue amounts, stock alerts, active party counts and a cash
 * balance. The handler reads the company from the current user, fixes the period boundaries once
 * from the local clock, runs a series of read-only queries, then folds their results into one
 * DashboardSummaryDto. Empty query results become zeros, so a new company still gets a complete
 * summary. The cash balance is replaced by zero when the report gate limits the caller to parties.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Dashboard.Queries;

/// <summary>
/// Answers GetDashboardSummaryQuery with a Result that either carries the summary or a failure
/// message for a missing company.
/// </summary>
public sealed class GetDashboardSummaryQueryHandler : IRequestHandler<GetDashboardSummaryQuery, Result<DashboardSummaryDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;

    public GetDashboardSummaryQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDateTimeProvider dateTime)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
    }

    /// <summary>
    /// Each query is awaited before the next one starts, because an EF Core context does not accept
    /// concurrent operations.
    /// </summary>
    public async Task<Result<DashboardSummaryDto>> Handle(GetDashboardSummaryQuery request, CancellationToken cancellationToken)
    {
        // A null or empty company id fails at once, before any database query runs.
        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
            return Result.Failure<DashboardSummaryDto>("No active company for this account. Please sign in again.");

        // Calendar periods are resolved in local time.
        var now = _dateTime.LocalNow;
        // Example: at 15 March 14:30 local time, todayStart is 15 March 00:00, tomorrow is 16
        // March 00:00, monthStart is 1 March and yearStart is 1 January.
        var todayStart = now.Date;
        // All range filters use tomorrow as an exclusive upper bound, so invoices dated after
        // today are left out of every period total.
        var tomorrow = todayStart.AddDays(1);
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var yearStart = new DateTime(now.Year, 1, 1);

        // Falls back to "₨" when the company row is missing or soft-deleted, or when its symbol is
        // null.
        var currencySymbol =
            await _context.Companies.AsNoTracking()
                .Where(c => c.Id == companyId && !c.IsDeleted)
                .Select(c => c.CurrencySymbol)
                .FirstOrDefaultAsync(cancellationToken) ?? "₨";

        // Sales for the year to date go through the shared reporting filter;
        // today and month totals are conditional sums in the same grouped query.
        var sales = await _context.SalesInvoices.AsNoTracking()
            .ForReporting(companyId)
            .Where(i => i.InvoiceDate >= yearStart && i.InvoiceDate < tomorrow)
            .GroupBy(i => 1)
            .Select(g => new
            {
                TodayAmount = g.Sum(i => i.InvoiceDate >= todayStart ? i.TotalAmount : 0m),
                TodayCount = g.Count(i => i.InvoiceDate >= todayStart),
                MonthAmount = g.Sum(i => i.InvoiceDate >= monthStart ? i.TotalAmount : 0m),
                MonthCount = g.Count(i => i.InvoiceDate >= monthStart),
                YearAmount = g.Sum(i => i.TotalAmount)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Non-cancelled purchases of the current month.
        var purchases = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId
                        && !i.IsDeleted
                        && i.Status != DocumentStatus.Cancelled
                        && i.InvoiceDate >= monthStart && i.InvoiceDate < tomorrow)
            .GroupBy(i => 1)
            .Select(g => new
            {
                TodayAmount = g.Sum(i => i.InvoiceDate >= todayStart ? i.TotalAmount : 0m),
                TodayCount = g.Count(i => i.InvoiceDate >= todayStart),
                MonthAmount = g.Sum(i => i.TotalAmount),
                MonthCount = g.Count()
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Uses the balance stored on each customer, not a total recomputed from invoices.
        var customerReceivables = await _context.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .SumAsync(c => c.OutstandingBalance, cancellationToken);

        // Like receivables, payables come from the balances stored on the suppliers.
        var supplierPayables = await _context.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted)
            .SumAsync(s => s.OutstandingBalance, cancellationToken);

        // An invoice is overdue once its due date has passed while it is neither
        // paid nor refunded; the remainder is TotalAmount minus PaidAmount.
        var overdueInvoices = await _context.SalesInvoices.AsNoTracking()
            .ForReporting(companyId)
            .Where(i => i.PaymentStatus != PaymentStatus.Paid
                        && i.PaymentStatus != PaymentStatus.Refunded
                        && i.DueDate != null && i.DueDate < todayStart)
            .SumAsync(i => i.TotalAmount - i.PaidAmount, cancellationToken);

        // Unlike the sales query, which goes through ForReporting, this query states its filters
        // explicitly and excludes draft and cancelled invoices as well as paid and refunded ones.
        var overduePurchaseInvoices = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId
                        && !i.IsDeleted
                        && i.Status != DocumentStatus.Draft
                        && i.Status != DocumentStatus.Cancelled
                        && i.PaymentStatus != PaymentStatus.Paid
                        && i.PaymentStatus != PaymentStatus.Refunded
                        && i.DueDate != null && i.DueDate < todayStart)
            .SumAsync(i => i.TotalAmount - i.PaidAmount, cancellationToken);

        // The effective threshold is the larger of the product's reorder level
        // and minimum stock; on-hand is summed across its stock rows.
        var stockStatus = await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive && !p.IsService)
            .Select(p => new
            {
                Level = p.ReorderLevel > p.MinStock ? p.ReorderLevel : p.MinStock,
                OnHand = _context.ProductStocks
                    .Where(s => s.ProductId == p.Id && !s.IsDeleted)
                    .Sum(s => (decimal?)s.Quantity) ?? 0m
            })
            .ToListAsync(cancellationToken);

        // Counts only non-deleted customers that are marked active.
        var activeCustomers = await _context.Customers.AsNoTracking()
            .CountAsync(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive, cancellationToken);

        // Counts only non-deleted suppliers that are marked active.
        var activeSuppliers = await _context.Suppliers.AsNoTracking()
            .CountAsync(s => s.CompanyId == companyId && !s.IsDeleted && s.IsActive, cancellationToken);

        // The cash balance is the sum of the current balances of the loaded
        // cash and bank accounts.
        var cash = await BankAccounts.LoadAsync(_context, companyId, cancellationToken);

        // Finance totals are restricted (see ReportGate): a role limited to
        // parties sees a zero cash balance. Everything above stays — those are
        // operational KPIs.
        var canSeeFinance = !Auth.Roles.ReportGate.LimitsParties;

        // Grouping by a constant gives at most one group, so the sales and purchase queries return
        // null when no rows match, and each of their fields then falls back to zero. A product is
        // low on stock only when it has some stock and a positive threshold. For example, on-hand
        // 3 with level 5 counts as low, while on-hand 0 counts only as out of stock. Negative
        // on-hand also counts as out of stock. A product with level 0 is never counted as low.
        return Result.Success(new DashboardSummaryDto(
            SalesToday: sales?.TodayAmount ?? 0m,
            SalesTodayCount: sales?.TodayCount ?? 0,
            SalesMonth: sales?.MonthAmount ?? 0m,
            SalesMonthCount: sales?.MonthCount ?? 0,
            SalesYear: sales?.YearAmount ?? 0m,
            PurchasesToday: purchases?.TodayAmount ?? 0m,
            PurchasesTodayCount: purchases?.TodayCount ?? 0,
            PurchasesMonth: purchases?.MonthAmount ?? 0m,
            PurchasesMonthCount: purchases?.MonthCount ?? 0,
            CustomerReceivables: customerReceivables,
            SupplierPayables: supplierPayables,
            OverdueReceivables: overdueInvoices,
            OverduePayables: overduePurchaseInvoices,
            TrackedProducts: stockStatus.Count,
            LowStockCount: stockStatus.Count(p => p.OnHand > 0 && p.Level > 0 && p.OnHand <= p.Level),
            OutOfStockCount: stockStatus.Count(p => p.OnHand <= 0),
            ActiveCustomers: activeCustomers,
            ActiveSuppliers: activeSuppliers,
            CashBalance: canSeeFinance ? cash.Accounts.Sum(a => a.CurrentBalance) : 0m,
            AsOf: now,
            CurrencySymbol: currencySymbol));
    }
}
