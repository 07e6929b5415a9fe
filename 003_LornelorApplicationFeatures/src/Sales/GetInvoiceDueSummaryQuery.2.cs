using MediatR;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Resumo do contas a receber — quantas faturas estão vencidas / vencem hoje /
/// em breve, e o total em aberto.
/// </summary>
public sealed record GetInvoiceDueSummaryQuery : IRequest<InvoiceDueSummaryDto>;

/// <summary>
/// Only the overdue and open buckets carry amounts; due today, soon and upcoming are counts only.
/// </summary>
public sealed record InvoiceDueSummaryDto(
    int OverdueCount,
    decimal OverdueAmount,
    int DueTodayCount,
    int DueSoonCount,
    int UpcomingCount,
    int OpenCount,
    decimal OpenAmount);
