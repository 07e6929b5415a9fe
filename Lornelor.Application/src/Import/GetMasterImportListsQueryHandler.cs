/*
 * Builds the current company's master lists that imports can refer to: its chart of accounts with
 * opening-balance hints, and the names of its categories, brands, warehouses and units. A company
 * id from TenantScope is needed before any query runs. Each list leaves out soft-deleted rows, and
 * the five lists are returned together in one success result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;

namespace Lornelor.Application.Features.Import;

/// <summary>The company's live master lists for imports: its chart of accounts and its categories, brands, warehouses and units.</summary>
public sealed class GetMasterImportListsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetMasterImportListsQuery, Result<MasterImportLists>>
{
    public async Task<Result<MasterImportLists>> Handle(GetMasterImportListsQuery request, CancellationToken ct)
    {
        // Without a company id, the handler returns the MissingCompany result and queries nothing.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<MasterImportLists>();

        // Rows are sorted in memory by ordinal comparison after loading. The hint is null for
        // group accounts and for codes that ChartRules allows an opening balance on. Any other
        // code gets a message naming the import that sets its balance, with the stock message as
        // the fallback.
        var accounts = (await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Code, a.Name, a.IsGroup })
            .ToListAsync(ct))
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new MasterImportAccount(a.Code, a.Name, a.IsGroup, a.IsGroup || ChartRules.AllowsOpeningBalance(a.Code)
                ? null
                : a.Code == "1103001" ? "Debtors take their opening balance from each customer: use the Customers import"
                : a.Code == "2101001" ? "Creditors take their opening balance from each supplier: use the Suppliers import"
                : "Stock takes its opening balance from each product's opening stock: use the Products import or Opening Stock"))
            .ToList();

        // The database sorts these names, unlike the account codes.
        var categories = await db.Categories.AsNoTracking().Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .OrderBy(c => c.Name).Select(c => c.Name).ToListAsync(ct);
        var brands = await db.Brands.AsNoTracking().Where(b => b.CompanyId == companyId && !b.IsDeleted)
            .OrderBy(b => b.Name).Select(b => b.Name).ToListAsync(ct);
        var warehouses = await db.Warehouses.AsNoTracking().Where(w => w.CompanyId == companyId && !w.IsDeleted)
            .OrderBy(w => w.Name).Select(w => w.Name).ToListAsync(ct);
        // Each unit contributes both its name and its symbol, with a missing symbol becoming an
        // empty string. The result from KnownUnits is then sorted ignoring case.
        var units = ImportFormats.KnownUnits((await db.Units.AsNoTracking().Where(u => u.CompanyId == companyId && !u.IsDeleted)
            .Select(u => new { u.Name, u.Symbol }).ToListAsync(ct))
            .SelectMany(u => new[] { u.Name, u.Symbol ?? "" })).Order(StringComparer.OrdinalIgnoreCase).ToList();

        return Result.Success(new MasterImportLists(accounts, categories, brands, warehouses, units));
    }
}
