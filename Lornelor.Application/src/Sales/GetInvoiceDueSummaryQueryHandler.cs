/*
 * Summarises the current tenant company's unpaid invoices that have a due date, using a single
 * database query. Invoices are counted as overdue, due today, due within the next seven days, or
 * due later, alongside the total open count and the outstanding amount. All boundaries come from
 * the date provider's local date.
 */
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetInvoiceDueSummaryQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime)
    : IRequestHandler<GetInvoiceDueSummaryQuery, Result<InvoiceDueSummaryDto>>
{
    public async Task<Result<InvoiceDueSummaryDto>> Handle(GetInvoiceDueSummaryQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<InvoiceDueSummaryDto>("No active company for this account. Please sign in again.");

        // For example, if today is the 10th, then tomorrow is the 11th and weekEndExclusive is the
        // 18th. Invoices due from the 11th to the 17th count as due soon, and those due on the
        // 18th or later count as upcoming.
        var today = dateTime.LocalNow.Date;
        var tomorrow = today.AddDays(1);
        var weekEndExclusive = today.AddDays(8);

        var raw = await SalesInvoiceReporting.ForReporting(context.SalesInvoices.AsNoTracking(), companyId)
            .Where(i => i.PaymentStatus != PaymentStatus.Paid && i.DueDate != null)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                OpenCount = g.Count(),
                OpenAmount = g.Sum(i => i.TotalAmount - i.PaidAmount),
                OverdueCount = g.Count(i => i.DueDate!.Value < today),
                OverdueAmount = g.Sum(i => i.DueDate!.Value < today ? (i.TotalAmount - i.PaidAmount) : 0m),
                DueTodayCount = g.Count(i => i.DueDate!.Value >= today && i.DueDate!.Value < tomorrow),
                DueSoonCount = g.Count(i => i.DueDate!.Value >= tomorrow && i.DueDate!.Value < weekEndExclusive),
                UpcomingCount = g.Count(i => i.DueDate!.Value >= weekEndExclusive),
            })
            .FirstOrDefaultAsync(cancellationToken);

        // No group means there are no unpaid invoices with a due date, so every figure is returned
        // as zero.
        if (raw is null)
            return Result.Success(new InvoiceDueSummaryDto(0, decimal.Zero, 0, 0, 0, 0, decimal.Zero));

        return Result.Success(new InvoiceDueSummaryDto(
            raw.OverdueCount,
            raw.OverdueAmount,
            raw.DueTodayCount,
            raw.DueSoonCount,
            raw.UpcomingCount,
            raw.OpenCount,
            raw.OpenAmount));
    }
}
