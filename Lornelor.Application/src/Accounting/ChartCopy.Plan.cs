/*
 * Builds a read-only preview of copying another business's chart of accounts, and on request its
 * active customers and suppliers, into the current company. It first checks the current company's
 * copy switch and that the source business is in the list returned for the current user. Each
 * source item is then matched by code, ignoring case, against the current company's items and
 * labelled as already present, clashing by name, or to be added. The returned plan holds both the
 * display rows and the source entities themselves.
 */
namespace Lornelor.Application.Features.Accounting;

using System.Linq;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

/// <summary>Preview of copying a sister business's accounts (and, on request, her customers
/// and suppliers) into the chosen company. The preview is read-only — nothing changes.</summary>
internal static class ChartCopy
{
    /// <summary>What the copy would do — a read-only preview the page shows before applying.</summary>
    internal sealed record Plan(
        string From,
        List<ChartCopyRow> Rows,
        List<Lornelor.Domain.Entities.ChartOfAccount> Accounts,
        List<Lornelor.Domain.Entities.Customer> Customers,
        List<Lornelor.Domain.Entities.Supplier> Suppliers);

    /// <summary>Builds the comparison without applying anything.</summary>
    internal static async Task<Result<Plan>> PlanAsync(IApplicationDbContext db, ICurrentUserService me,
        Guid from, bool parties, CancellationToken ct)
    {
        // With no current company, it fails before any option or data is read.
        if (!TenantScope.TryGetCompanyId(out var here)) return TenantScope.MissingCompany<Plan>();

        // The company's own switch: when it is off, no copy is offered.
        var options = await CompanyOptions.LoadAsync(db, here, ct);
        if (SisterCharts.SwitchedOff(options) is { } shut) return Result.Failure<Plan>(shut);

        var businesses = await SisterCharts.ListAsync(db, me, ct);
        // Any id not in the listed businesses, for whatever reason, yields the failure below
        // rather than an exception.
        var source = businesses.FirstOrDefault(b => b.Id == from);
        if (source is null) return Result.Failure<Plan>(
            "Choose another business of your group that you manage (owner, administrator or manager there).");

        // Rows keep the order TopDown gives, and the same ordered list is returned as the plan's
        // accounts.
        var theirs = SisterCharts.TopDown(await SisterCharts.AccountsOfAsync(db, from, ct));
        var theirById = theirs.ToDictionary(a => a.Id);
        // Keys ignore case, so a source code "CASH" matches a local "cash".
        var mine = (await SisterCharts.AccountsOfAsync(db, here, ct)).ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);

        // Names are compared trimmed and ignoring case, so "Bank " against "bank" is "Already
        // here"; for unmatched codes the clash is null, so the last field is null.
        var rows = theirs.Select(a => new ChartCopyRow(
            a.IsGroup ? "Group" : "Account", a.Code, a.Name, a.IsGroup,
            SisterCharts.ParentCode(a, theirById),
            mine.TryGetValue(a.Code, out var clash)
                ? (string.Equals(clash.Name.Trim(), a.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? "Already here"
                    : "Code used here by another name")
                : "Will be added",
            clash?.Name)).ToList();

        var customers = new List<Lornelor.Domain.Entities.Customer>();
        var suppliers = new List<Lornelor.Domain.Entities.Supplier>();

        if (parties)
        {
            // Those tables filter by the current company, so her rows are read while her
            // business is the current one.
            using (CurrentCompanyAccessor.Push(from, CurrentCompanyAccessor.ClientId))
            {
                // Besides the pushed scope, the queries also filter on the source id explicitly;
                // deleted or inactive parties are not offered.
                customers = await db.Customers.AsNoTracking().Where(c => c.CompanyId == from && !c.IsDeleted && c.IsActive)
                                    .OrderBy(c => c.Code).ToListAsync(ct);
                suppliers = await db.Suppliers.AsNoTracking().Where(s => s.CompanyId == from && !s.IsDeleted && s.IsActive)
                                    .OrderBy(s => s.Code).ToListAsync(ct);
            }

            // These lookups run after the scope is disposed, so they read the current company, and
            // they include inactive parties. Grouping keeps the first name per code, so duplicate
            // local codes do not break the dictionary.
            var cByCode = (await db.Customers.AsNoTracking().Where(c => c.CompanyId == here && !c.IsDeleted)
                                   .Select(c => new { c.Code, c.Name }).ToListAsync(ct))
                          .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
            var sByCode = (await db.Suppliers.AsNoTracking().Where(s => s.CompanyId == here && !s.IsDeleted)
                                   .Select(s => new { s.Code, s.Name }).ToListAsync(ct))
                          .GroupBy(s => s.Code, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

            // Parties never have a parent or group flag; the last field is the local name or null.
            rows.AddRange(customers.Select(c => new ChartCopyRow("Customer", c.Code, c.Name, false, null,
                Status(cByCode, c.Code, c.Name), cByCode.GetValueOrDefault(c.Code))));
            rows.AddRange(suppliers.Select(s => new ChartCopyRow("Supplier", s.Code, s.Name, false, null,
                Status(sByCode, s.Code, s.Name), sByCode.GetValueOrDefault(s.Code))));
        }

        // The plan carries every source account and party, including those already present.
        return Result.Success(new Plan(source.Name, rows, theirs, customers, suppliers));
    }

    /// <summary>
    /// Same rule as account rows: for local {"C1": "Acme"}, code "c1" with name "acme " is "Already
    /// here", with "Other" it is a clash, and "C2" will be added.
    /// </summary>
    internal static string Status(Dictionary<string, string> byCode, string code, string name)
        => byCode.TryGetValue(code, out var clash)
            ? (string.Equals(clash.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)
                ? "Already here"
                : "Code used here by another name")
            : "Will be added";
}
