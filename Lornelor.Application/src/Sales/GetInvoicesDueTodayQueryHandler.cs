/*
 * Lists the signed-in company's unpaid invoices that are due on the current local day, sorted by
 * invoice number. The company comes from TenantScope. If no company is set, the handler returns a
 * failed Result with a sign-in message and does not query. The query runs untracked through
 * ForReporting, and each row is mapped with the same date used in the filter.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetInvoicesDueTodayQueryHandler
    : IRequestHandler<GetInvoicesDueTodayQuery, Result<IReadOnlyList<SalesInvoiceDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;

    public GetInvoicesDueTodayQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime)
    {
        _context = context;
        _dateTime = dateTime;
    }

    public async Task<Result<IReadOnlyList<SalesInvoiceDto>>> Handle(
        GetInvoicesDueTodayQuery request,
        CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure<IReadOnlyList<SalesInvoiceDto>>(
                "No active company for this account. Please sign in again.");

        // The time part is dropped so that a due date at any time of the same day matches.
        var today = _dateTime.LocalNow.Date;
        var invoices = await _context.SalesInvoices
            .AsNoTracking()
            .ForReporting(companyId)
            .Where(i =>
                i.PaymentStatus != PaymentStatus.Paid
                && i.DueDate != null
                && i.DueDate.Value.Date == today)
            .OrderBy(i => i.InvoiceNumber)
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<SalesInvoiceDto>>(
            invoices.Select(i => SalesInvoiceDtoMapper.ToDto(i, today)).ToList());
    }
}
