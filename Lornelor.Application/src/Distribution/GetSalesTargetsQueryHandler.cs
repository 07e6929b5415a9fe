using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Lists a month's salesman targets against what they actually sold in that month: the value billed to their own routes less the returns taken off those routes.</summary>
public sealed class GetSalesTargetsQueryHandler : IRequestHandler<GetSalesTargetsQuery, Result<IReadOnlyList<SalesTargetDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetSalesTargetsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
        => (_db, _currentUser) = (db, currentUser);

    public async Task<Result<IReadOnlyList<SalesTargetDto>>> Handle(GetSalesTargetsQuery request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanViewReports", "see this report");
        if (denied != null)
            return Result.Failure<IReadOnlyList<SalesTargetDto>>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SalesTargetDto>>();

        // Any day of the requested month gives the 1st of that month, and to the 1st of the next.
        // Invoices are tested with >= from and < to, so the whole last day counts and nothing from
        // the next month does.
        var from = new DateTime(request.Month.Year, request.Month.Month, 1);
        var to = from.AddMonths(1);

        // Only a target whose Month is exactly the 1st at midnight matches.
        var targets = await _db.SalesTargets.AsNoTracking()
            .Where(t => t.CompanyId == companyId && !t.IsDeleted && t.Month == from)
            .ToListAsync(ct);
        // With no targets every later query is skipped.
        if (targets.Count == 0)
            return Result.Success<IReadOnlyList<SalesTargetDto>>(Array.Empty<SalesTargetDto>());

        var who = await SalesmanOf.LoadAsync(_db, companyId, ct);

        // What each salesman billed in the month, as a header apiece, and which salesman each belongs to. The line detail is
        // only for a target that scopes to a product or a group, which is the uncommon case, and still one query.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.InvoiceDate >= from && i.InvoiceDate < to
                        && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => new { i.Id, i.SalesmanId, i.CustomerId, Net = i.SubTotal - i.DiscountAmount })
            .ToListAsync(ct);
        // The list holds each invoice id once, so the indexer in the salesman branch always finds
        // its key.
        var byInvoice = invoices.ToDictionary(i => i.Id, i => who.For(i.SalesmanId, i.CustomerId));

        var needsLines = targets.Any(t => t.ProductId.HasValue || t.ItemGroup != null);
        // Repeat with a count of zero builds an empty list of the same anonymous type, so both
        // arms of the conditional share one type.
        var lines = needsLines
            ? await _db.SalesInvoiceLines.AsNoTracking()
                .Where(l => _db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.CompanyId == companyId && !i.IsDeleted
                            && i.InvoiceDate >= from && i.InvoiceDate < to && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled))
                .Select(l => new { l.SalesInvoiceId, l.ProductId, l.Quantity, l.LineTotal })
                .ToListAsync(ct)
            : Enumerable.Repeat(new { SalesInvoiceId = Guid.Empty, ProductId = Guid.Empty, Quantity = 0m, LineTotal = 0m }, 0).ToList();

        // A group target counts the lines of every product placed in that group. The map is fetched only when some target reads lines.
        var groups = needsLines
            ? await _db.Products.AsNoTracking().Where(p => p.CompanyId == companyId && p.ItemGroup != null)
                .ToDictionaryAsync(p => p.Id, p => p.ItemGroup, ct)
            : new Dictionary<Guid, string?>();

        // The returns, each through its own invoice's salesman -- see that file for what counts.
        // A credit note is issued against an invoice and inherits its salesman; only a bill that never named one owns the return.
        var back = await DistributionReturns.LoadAsync(_db, companyId, from, to, ct);
        // A return with no invoice has nothing to look up here.
        var backInvoices = back.Where(b => b.InvoiceId.HasValue).Select(b => b.InvoiceId!.Value).Distinct().ToList();
        var backSalesmen = await _db.SalesInvoices.AsNoTracking()
            .Where(i => backInvoices.Contains(i.Id))
            .Select(i => new { i.Id, i.SalesmanId })
            .ToDictionaryAsync(i => i.Id, i => i.SalesmanId, ct);

        var names = await DistributionNames.EmployeesAsync(_db, companyId, ct);

        // Only a product target shows a product name, so the names are fetched for those and nothing else.
        var productIds = targets.Where(t => t.ProductId.HasValue).Select(t => t.ProductId!.Value).ToList();
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // With no invoice, or one missing from the map, this passes a null salesman, the same as a
        // bill that never named one.
        Guid? ReturnedBy(CameBack b)
            => who.For(b.InvoiceId is Guid invoiceId ? backSalesmen.GetValueOrDefault(invoiceId) : null, b.CustomerId);

        var items = targets.Select(t =>
        {
            // Quantity stays zero for a whole-salesman target; only value is measured there.
            decimal value, quantity = 0;
            if (t.ProductId == null && t.ItemGroup == null)
            {
                // A salesman target is what he billed on his own routes, less what he took back on his own routes.
                value = invoices.Where(i => byInvoice[i.Id] == t.EmployeeId).Sum(i => i.Net)
                    - back.Where(b => ReturnedBy(b) == t.EmployeeId).Sum(b => b.Net);
            }
            else
            {
                // Against his own invoice lines for the product or the group, credit notes and returns off the same count.
                var scopedLines = lines.Where(l => byInvoice.GetValueOrDefault(l.SalesInvoiceId) == t.EmployeeId
                    && (t.ProductId != null ? l.ProductId == t.ProductId.Value : groups.GetValueOrDefault(l.ProductId) == t.ItemGroup)).ToList();
                var scopedBack = back.Where(b => ReturnedBy(b) == t.EmployeeId)
                    .SelectMany(b => b.Lines).Where(l => t.ProductId != null ? l.ProductId == t.ProductId.Value : groups.GetValueOrDefault(l.ProductId) == t.ItemGroup).ToList();

                value = scopedLines.Sum(l => l.LineTotal) - scopedBack.Sum(l => l.Value);
                quantity = scopedLines.Sum(l => l.Quantity) - scopedBack.Sum(l => l.Quantity);
            }

            // An employee with no name on file shows as "Salesman".
            return new SalesTargetDto(t.Id, t.Month, t.EmployeeId, names.GetValueOrDefault(t.EmployeeId) ?? "Salesman",
                t.ProductId, t.ProductId != null ? products.GetValueOrDefault(t.ProductId.Value) : null, t.ItemGroup, t.TargetValue, t.TargetQuantity, value, quantity);
        }).OrderBy(t => t.Salesman).ThenBy(t => t.For).ToList();

        return Result.Success<IReadOnlyList<SalesTargetDto>>(items);
    }
}
