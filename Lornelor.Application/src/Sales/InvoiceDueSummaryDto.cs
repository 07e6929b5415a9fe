/*
 * Holds invoice counts grouped by due status, with total amounts for overdue and open invoices.
 */
using MediatR;

namespace Lornelor.Application.Features.Sales;

public sealed record InvoiceDueSummaryDto(
    int OverdueCount,
    decimal OverdueAmount,
    int DueTodayCount,
    int DueSoonCount,
    int UpcomingCount,
    int OpenCount,
    decimal OpenAmount);
