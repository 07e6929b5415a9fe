using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Dashboard.Queries;

/// <summary>
/// Amounts are decimals and counts are ints; CurrencySymbol travels with the figures for display.
/// </summary>
public sealed record DashboardSummaryDto(
    decimal TodaySalesAmount,
    int TodaySalesCount,
    decimal MonthSalesAmount,
    int MonthSalesCount,
    decimal YearSalesAmount,
    decimal TodayPurchaseAmount,
    int TodayPurchaseCount,
    decimal MonthPurchaseAmount,
    int MonthPurchaseCount,
    decimal TotalReceivables,
    decimal TotalPayables,
    decimal OverdueReceivables,
    decimal OverduePayables,
    int TotalProducts,
    int LowStockItemCount,
    int OutOfStockItemCount,
    int TotalCustomers,
    int TotalSuppliers,
    decimal CashBalance,
    DateTime GeneratedAt,
    string CurrencySymbol);

/// <summary>
/// ForceRefresh defaults to false, so a parameterless query is the non-forced request.
/// </summary>
public sealed record GetDashboardHomeQuery(bool ForceRefresh = false)
    : IRequest<Result<DashboardHomeDto>>;
