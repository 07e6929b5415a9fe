using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// One summary row of the Sale module's Invoice tab — the next/previous
/// navigation sequence within the currently visible range/filters.
/// </summary>
public sealed record SalesInvoiceStep(Guid Id, string InvoiceNumber, DateTime InvoiceDate, Domain.Enums.DocumentStatus Status);

/// <summary>
/// Manual service invoices (non-POS) in the current tenant, oldest first, for the Sale
/// module's next/previous navigation on the Invoice tab. Invoices without
/// any line are excluded — a line-less invoice (scratch/Quick Invoice) is completed by
/// reopening it in the full editor, not part of the browseable sequence. Deleted rows
/// are excluded; cancelled ones are included (they appear in the summary list too).
/// </summary>
public record GetSalesInvoiceSequenceQuery : IRequest<Result<IReadOnlyList<SalesInvoiceStep>>>;

public sealed class GetSalesInvoiceSequenceQueryHandler : IRequestHandler<GetSalesInvoiceSequenceQuery, Result<IReadOnlyList<SalesInvoiceStep>>>
{
    private readonly IApplicationDbContext _context;

    public GetSalesInvoiceSequenceQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<SalesInvoiceStep>>> Handle(
        GetSalesInvoiceSequenceQuery request, CancellationToken cancellationToken)
    {
        // The company is resolved before any query so another tenant's invoices never enter the
        // sequence.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SalesInvoiceStep>>();

        // Built as a subquery and run inside the invoice query. Soft-deleted lines don't count, so
        // an invoice whose lines are all deleted drops out of the sequence.
        var withLines = _context.SalesInvoiceLines.AsNoTracking()
            .Where(l => !l.IsDeleted)
            .Select(l => l.SalesInvoiceId);

        var steps = await _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && !i.IsPosSale
                        && withLines.Contains(i.Id))
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber).ThenBy(i => i.CreatedOn)
            .Select(i => new SalesInvoiceStep(i.Id, i.InvoiceNumber, i.InvoiceDate, i.Status))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<SalesInvoiceStep>>(steps);
    }
}
