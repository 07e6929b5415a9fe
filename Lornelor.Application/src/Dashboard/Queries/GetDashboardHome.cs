/*
 * Declares the dashboard home figures and the query that asks for them. DashboardSummaryDto
 * carries sales, purchases, balances, stock and party counts, plus an as-of time and a currency
 * symbol.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Dashboard.Queries;

public sealed record DashboardSummaryDto(
    decimal SalesToday,
    int SalesTodayCount,
    decimal SalesMonth,
    int SalesMonthCount,
    decimal SalesYear,
    decimal PurchasesToday,
    int PurchasesTodayCount,
    decimal PurchasesMonth,
    int PurchasesMonthCount,
    decimal CustomerReceivables,
    decimal SupplierPayables,
    decimal OverdueReceivables,
    decimal OverduePayables,
    int TrackedProducts,
    int LowStockCount,
    int OutOfStockCount,
    int ActiveCustomers,
    int ActiveSuppliers,
    decimal CashBalance,
    DateTime AsOf,
    string CurrencySymbol);

/// <summary>
/// ForceRefresh is false when the caller omits it.
/// </summary>
public sealed record GetDashboardHomeQuery(bool ForceRefresh = false)
    : IRequest<Result<DashboardHomeDto>>;
