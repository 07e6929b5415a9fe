using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public record ProcessDueRecurringInvoicesCommand
    : IRequest<Result<ProcessDueRecurringInvoicesResult>>, IAffectsDashboardStats;

/// <summary>
/// Counts from one run: invoices generated and recurring invoices processed.
/// </summary>
public record ProcessDueRecurringInvoicesResult(int InvoicesGenerated, int RecurringInvoicesProcessed);
