using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Products;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Utility: give every master-table row whose <c>Code</c> is just a copy of its
/// <c>Name</c> (case-insensitive, trimmed) a new sequential code. Per table the new
/// numbers continue past the codes already in use, and the rows are handled in
/// <c>CreatedOn</c> order. Rows whose code is already unique are left untouched.
/// Dry-runs by default; rows are only changed when the caller sets
/// <c>Apply</c>. Customers, suppliers and items are all matched to the active company.
/// </summary>
public sealed class TidyCodesCommandHandler : IRequestHandler<TidyCodesCommand, Result<IReadOnlyList<TidyCodeRow>>>
{
    public const string Customer = "Customer";
    public const string Supplier = "Supplier";
    public const string Item = "Item";

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public TidyCodesCommandHandler(IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    {
        _db = db;
        _currentUser = me;
        _audit = audit;
    }

    /// <summary>
    /// True when a row's <c>Code</c> is just a copy of its name (case-insensitive,
    /// trimmed).
    /// </summary>
    public static bool IsNameCode(string? code, string? name)
    {
        // A null or blank code never counts as a name copy, even when the name is also blank. A
        // null name never matches a real code.
        return !string.IsNullOrWhiteSpace(code)
            && string.Equals(code.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public async Task<Result<IReadOnlyList<TidyCodeRow>>> Handle(TidyCodesCommand request, CancellationToken ct)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_db, ct);
        if (company is null)
            return Result.Failure<IReadOnlyList<TidyCodeRow>>("No active company for this account. Please sign in again.");

        // && binds tighter than ||, so each permission is checked only for a table the request
        // asks for. One missing permission fails the whole request before any table is read.
        if (request.Customers && !_currentUser.HasPermission("CanEditCustomer")
            || request.Suppliers && !_currentUser.HasPermission("CanEditSupplier")
            || request.Items && !_currentUser.HasPermission("CanEditProduct"))
            return Result.Failure<IReadOnlyList<TidyCodeRow>>("You do not have permission to change these codes.");

        var rows = new List<TidyCodeRow>();
        // The signed-in user's id when there is one, else the username.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        if (request.Customers)
        {
            // IgnoreQueryFilters so an archived row's code still counts as in use.
            var all = await _db.Customers.IgnoreQueryFilters()
                .Where(c => c.CompanyId == company.Id)
                .ToListAsync(ct);
            // Every code in the company counts as taken, including deleted rows and the name-copy
            // codes about to be replaced.
            var taken = all.Select(c => c.Code).ToList();
            // Deleted rows keep their codes and are never renumbered. The name tie-break keeps the
            // order stable when CreatedOn values are equal.
            foreach (var c in all.Where(c => !c.IsDeleted && IsNameCode(c.Code, c.Name))
                .OrderBy(c => c.CreatedOn).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                var newCode = PartyCodes.Next("CUST", taken);
                // Without this, every row in the loop would be handed the same next code.
                taken.Add(newCode);
                rows.Add(new TidyCodeRow(Customer, c.Id, c.Name, c.Code, newCode));
                // Codes are worked out the same way whether or not Apply is set, so a dry run
                // previews the codes an apply would assign from the same data.
                if (request.Apply)
                    c.Update(newCode, null, null, null, null, null, null, null, null, null, by);
            }
        }

        if (request.Suppliers)
        {
            var all = await _db.Suppliers.IgnoreQueryFilters()
                .Where(s => s.CompanyId == company.Id)
                .ToListAsync(ct);
            var taken = all.Select(s => s.Code).ToList();
            foreach (var s in all.Where(s => !s.IsDeleted && IsNameCode(s.Code, s.Name))
                .OrderBy(s => s.CreatedOn).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                var newCode = PartyCodes.Next("SUP", taken);
                taken.Add(newCode);
                rows.Add(new TidyCodeRow(Supplier, s.Id, s.Name, s.Code, newCode));
                if (request.Apply)
                    s.Update(newCode, null, null, null, null, null, null, by);
            }
        }

        if (request.Items)
        {
            var all = await _db.Products.IgnoreQueryFilters()
                .Where(p => p.CompanyId == company.Id)
                .ToListAsync(ct);
            var taken = all.Select(p => p.Code).ToList();
            foreach (var p in all.Where(p => !p.IsDeleted && IsNameCode(p.Code, p.Name))
                .OrderBy(p => p.CreatedOn).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                var newCode = ProductCodeSuggester.Next(taken);
                taken.Add(newCode);
                rows.Add(new TidyCodeRow(Item, p.Id, p.Name, p.Code, newCode));
                if (request.Apply)
                    p.UpdateDetails(newCode, null, null, null, null, null, null, null, null, null, null, null, by);
            }
        }

        // Audit entries are written only after the save returns. If the save throws, none are
        // logged.
        if (request.Apply && rows.Count > 0)
        {
            await _db.SaveChangesAsync(by, ct);
            // One audit row per rewritten code: UPDATE, start and end values, table and record.
            foreach (var row in rows)
                await _audit.LogAsync("Codes", row.Kind, row.Id, AuditAction.Update,
                    $"{row.Kind} {row.Name}: code {row.OldCode} → {row.NewCode}", ct: ct);
        }

        // With no tables selected or no matches, this is a success with an empty list.
        return Result.Success<IReadOnlyList<TidyCodeRow>>(rows);
    }
}
