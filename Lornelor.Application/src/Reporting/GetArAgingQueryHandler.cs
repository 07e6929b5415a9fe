using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Books-derived accounts-receivable ageing: every non-cancelled, non-draft invoice that still owes
/// money, outstanding per invoice (total − paid) and bucketed by how many days PAST ITS DUE DATE it is at the
/// reference date (a missing due date falls back to the invoice date). When requested, a sub-account's rows
/// fold into its parent customer so the parent's aging includes them. Invoices without a customer name are
/// grouped as walk-in / cash.
/// </summary>
public sealed class GetArAgingQueryHandler : IRequestHandler<GetArAgingQuery, Result<IReadOnlyList<AgingRowDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _clock;

    public GetArAgingQueryHandler(IApplicationDbContext context, IDateTimeProvider clock)
    {
        _context = context;
        _clock = clock;
    }

    public async Task<Result<IReadOnlyList<AgingRowDto>>> Handle(GetArAgingQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<AgingRowDto>>();
        if (ReportGate.Refuses("ArAging", "A/R Ageing") is { } gateError)
            return Result.Failure<IReadOnlyList<AgingRowDto>>(gateError);

        // Truncated to midnight, so the request's time of day is ignored.
        var asOf = (request.AsOf ?? _clock.LocalNow).Date;

        // Fully paid or overpaid invoices drop out here, as do invoices dated after asOf.
        var invoices = await _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                        && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled
                        && i.InvoiceDate <= asOf && i.TotalAmount - i.PaidAmount > 0)
            .Select(i => new Owed(i.CustomerId, i.CustomerName, i.InvoiceDate, i.DueDate, i.TotalAmount - i.PaidAmount))
            .ToListAsync(cancellationToken);

        var customers = await _context.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .Select(c => new { c.Id, c.Code, c.Name, c.ParentCustomerId })
            .ToListAsync(cancellationToken);
        var codeById = customers.ToDictionary(c => c.Id, c => c.Code);
        // byId drives the fold below. Only one parent level is followed. If the sub-account or its
        // parent is deleted or unknown, the invoice stays under its own customer.
        var byId = customers.ToDictionary(c => c.Id);

        // Fold a sub-account's invoices onto its parent customer when grouping by main customer.
        var outstanding = invoices.Select(i =>
            request.ByMainCustomer
            && i.CustomerId is { } customerId && byId.TryGetValue(customerId, out var customer)
            && customer.ParentCustomerId is { } parentId && byId.TryGetValue(parentId, out var parent)
                ? i with { CustomerId = parent.Id, CustomerName = parent.Name }
                : i).ToList();

        // The key includes the name, so invoices of one customer id stored under different names
        // become separate rows. Blank names with no customer id all merge into a single walk-in
        // row.
        var rows = outstanding
            .GroupBy(i => new { i.CustomerId, Name = string.IsNullOrWhiteSpace(i.CustomerName) ? "Walk-in / Cash" : i.CustomerName })
            .Select(g =>
            {
                var accumulator = new AgingAccumulator();
                foreach (var item in g)
                    accumulator.Add(item.Outstanding, AgingAccumulator.DaysPastDue(item.DueDate ?? item.InvoiceDate, asOf));
                // Walk-in rows and customers absent from the list above, such as deleted ones, get
                // an empty code.
                var code = g.Key.CustomerId is { } id && codeById.TryGetValue(id, out var c) ? c : string.Empty;
                // Walk-in rows carry Guid.Empty as their id.
                return new AgingRowDto(g.Key.CustomerId ?? Guid.Empty, code, g.Key.Name,
                    accumulator.Current, accumulator.Days1To30, accumulator.Days31To60, accumulator.Days61To90, accumulator.Days90Plus, accumulator.Total);
            })
            .OrderByDescending(r => r.Total)
            .ToList();

        return Result.Success<IReadOnlyList<AgingRowDto>>(rows);
    }

    /// <summary>
    /// A record, so the fold can copy an entry with a replaced customer via `with`.
    /// </summary>
    private sealed record Owed(Guid? CustomerId, string CustomerName, DateTime InvoiceDate, DateTime? DueDate, decimal Outstanding);
}
