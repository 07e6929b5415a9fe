using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Every category in the active company's product catalogue, by name.
/// </summary>
public record GetCategoriesQuery : IRequest<Result<IReadOnlyList<NamedEntityDto>>>;

public sealed class GetCategoriesQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetCategoriesQuery, Result<IReadOnlyList<NamedEntityDto>>>
{
    public async Task<Result<IReadOnlyList<NamedEntityDto>>> Handle(
        GetCategoriesQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        if (company is null)
            return Result.Success<IReadOnlyList<NamedEntityDto>>([]);

        // Only this company's rows are returned, and soft-deleted rows are left out, while
        // inactive ones stay.
        var categories = await context.Categories
            .AsNoTracking()
            .Where(c => c.CompanyId == company.Id && !c.IsDeleted)
            .OrderBy(c => c.Name)
            .Select(c => new NamedEntityDto(c.Id, c.Name, c.Description, c.IsActive))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<NamedEntityDto>>(categories);
    }
}

/// <summary>The active company's units of measure, by name.</summary>
public record GetUnitsQuery : IRequest<Result<IReadOnlyList<UnitDto>>>;

public sealed class GetUnitsQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetUnitsQuery, Result<IReadOnlyList<UnitDto>>>
{
    public async Task<Result<IReadOnlyList<UnitDto>>> Handle(
        GetUnitsQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        if (company is null)
            return Result.Success<IReadOnlyList<UnitDto>>([]);

        var units = await context.Units
            .AsNoTracking()
            .Where(u => u.CompanyId == company.Id && !u.IsDeleted)
            .OrderBy(u => u.Name)
            .Select(u => new UnitDto(u.Id, u.Name, u.Symbol, u.IsActive))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<UnitDto>>(units);
    }
}

/// <summary>
/// The active company's warehouses. The default warehouse comes first.
/// </summary>
public record GetWarehousesQuery : IRequest<Result<IReadOnlyList<WarehouseDto>>>;

public sealed class GetWarehousesQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetWarehousesQuery, Result<IReadOnlyList<WarehouseDto>>>
{
    public async Task<Result<IReadOnlyList<WarehouseDto>>> Handle(
        GetWarehousesQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        // No active company yields an empty list, not a failure.
        if (company is null)
            return Result.Success<IReadOnlyList<WarehouseDto>>([]);

        // True sorts after false, so descending on IsDefault puts the default warehouse first and
        // the rest follow by name.
        var warehouses = await context.Warehouses
            .AsNoTracking()
            .Where(w => w.CompanyId == company.Id && !w.IsDeleted)
            .OrderByDescending(w => w.IsDefault)
            .ThenBy(w => w.Name)
            .Select(w => new WarehouseDto(
                w.Id, w.Name, w.Code, w.Address, w.IsDefault, w.IsActive))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<WarehouseDto>>(warehouses);
    }
}

/// <summary>
/// One company's idea of a unit, decided the way the company wrote it.
/// Kept apart from the SQL that carries the decision out, so that the whole
/// of it is tested without a database.
/// </summary>
public static class UnitNames
{
    /// <summary>
    /// The reason a name clashes with <paramref name="companyUnits"/>, or
    /// <c>null</c> when it doesn't.
    /// </summary>
    public static string? Clash(string name, IEnumerable<string> companyUnits)
    {
        // Null is treated like an empty name and gets the same message.
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return "Name is required.";

        // FBR's standard units are checked before the company's own, so a name matching both is
        // refused as an FBR unit.
        if (Features.Fbr.FbrUnitsOfMeasure.TryCanonical(trimmed, out var canonical))
            return canonical + " is one of FBR's standard units: it is always there to pick, so it needn't be added.";

        var key = Squash(trimmed);
        // On several matches, the first in the order given is named.
        var match = companyUnits.FirstOrDefault(u => Squash(u) == key);
        return match is null
            ? null
            : "There is already a unit " + match + ". Use that one, so every report spells it the same.";
    }

    /// <summary>
    /// What to write for a name when that unit already exists: FBR's spelling
    /// when it is one of FBR's units, otherwise the company's unit that reads
    /// the same, or <c>null</c>.
    /// </summary>
    public static string? Existing(string? name, IEnumerable<string> units)
    {
        // Blank or null names give null here rather than a message, because there is nothing to
        // reuse.
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return null;

        // FBR's spelling wins over any company unit that reads the same.
        if (Features.Fbr.FbrUnitsOfMeasure.TryCanonical(trimmed, out var canonical))
            return canonical;

        var key = Squash(trimmed);
        return units.FirstOrDefault(u => Squash(u) == key);
    }

    private static string Squash(string value)
    {
        // Only letters and digits count and case is ignored, so "Sq. Ft" and "sqft" squash to the
        // same key.
        var letters = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        // Names over three characters lose one trailing "s", so "Bags" and "bag" both give "bag",
        // while "pcs" stays "pcs".
        return letters.Length > 3 && letters.EndsWith('s') ? letters[..^1] : letters;
    }
}
