/*
 * Immutable snapshot of the dashboard home view: summary totals, company branding, daily sales and
 * purchase charts, due-invoice figures, and recent or upcoming invoices and purchases.
 */
using MediatR;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;

namespace Lornelor.Application.Features.Dashboard.Queries;

/// <summary>
/// Only the last three parameters are optional: ServedFromCache defaults to false, and LogoUrl and
/// LogoUpdatedUtc default to null, while CachedAtUtc must always be supplied.
/// </summary>
public sealed record DashboardHomeDto(
    DashboardSummaryDto Summary,
    string CompanyName,
    string CompanyDisplayName,
    string LogoPath,
    IReadOnlyList<DailySalesChartPoint> SalesChart,
    IReadOnlyList<DailySalesChartPoint> PurchaseChart,
    InvoiceDueSummaryDto DueSummary,
    IReadOnlyList<SalesInvoiceDto> UpcomingDueInvoices,
    IReadOnlyList<SalesInvoiceDto> RecentInvoices,
    IReadOnlyList<PurchaseDocumentDto> RecentPurchases,
    DateTime CachedAtUtc,
    bool ServedFromCache = false,
    string? LogoUrl = null,
    DateTime? LogoUpdatedUtc = null);
