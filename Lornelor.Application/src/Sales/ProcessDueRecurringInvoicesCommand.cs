/*
 * Defines a parameterless MediatR request to process due recurring invoices, marked
 * IAffectsDashboardStats.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public record ProcessDueRecurringInvoicesCommand
    : IRequest<Result<ProcessDueRecurringInvoicesResult>>, IAffectsDashboardStats;
