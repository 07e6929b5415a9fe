/*
 * Collects every distinct tag the current company has put on sales invoices, purchase invoices or
 * vouchers into one list, sorted without regard to case. The handler needs a company from
 * TenantScope, runs three read-only queries that de-duplicate in the database, then merges them in
 * memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// All distinct tags used by the current company on sales invoices, purchase
/// invoices and vouchers, de-duplicated and alphabetised case-insensitively.
/// </summary>
public sealed record GetTagsQuery : IRequest<Result<IReadOnlyList<string>>>;

public sealed class GetTagsQueryHandler : IRequestHandler<GetTagsQuery, Result<IReadOnlyList<string>>>
{
    private readonly IApplicationDbContext _db;

    public GetTagsQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Result<IReadOnlyList<string>>> Handle(GetTagsQuery request, CancellationToken ct)
    {
        // With no company in scope, the handler returns the missing-company result and runs no
        // queries.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<string>>();

        // The database de-duplicates with its own string comparison, so case variants may still
        // arrive here.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.Tag != null)
            .Select(i => i.Tag!)
            .Distinct()
            .ToListAsync(ct);

        var bills = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.Tag != null)
            .Select(i => i.Tag!)
            .Distinct()
            .ToListAsync(ct);

        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Tag != null)
            .Select(v => v.Tag!)
            .Distinct()
            .ToListAsync(ct);

        // Distinct keeps the first spelling it meets, so sales spellings win: "Rent" from sales
        // and "rent" from a voucher leave only "Rent".
        IReadOnlyList<string> result = sales
            .Concat(bills)
            .Concat(vouchers)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Result.Success(result);
    }
}
