using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The stock check a sale runs before it takes goods out of a warehouse. Quantities are summed
/// per product over every line of the sale and set against the warehouse's stock as it stands;
/// service lines and service products take no stock and are not checked. When the company
/// allows negative stock nothing is checked.
/// </summary>
internal static class SalesStockGuard
{
    public static async Task<Result> EnsureAvailableAsync(
        IApplicationDbContext context,
        Guid companyId,
        Guid warehouseId,
        IEnumerable<DocumentLineInput> lines,
        CancellationToken cancellationToken)
    {
        var settingsJson = await context.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => c.SettingsJson)
            .FirstOrDefaultAsync(cancellationToken);
        if (CompanyOptions.Parse(settingsJson).AllowNegativeStock)
            return Result.Success();

        var wanted = lines
            .Where(l => !l.IsServiceLine && l.ProductId != Guid.Empty && l.Quantity > 0)
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        if (wanted.Count == 0)
            return Result.Success();

        var ids = wanted.Keys.ToList();
        var products = await context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.CompanyId == companyId && !p.IsService)
            .Select(p => new { p.Id, p.Name })
            .ToListAsync(cancellationToken);

        // Several live rows for one product in one warehouse are added together.
        var onHand = (await context.ProductStocks.AsNoTracking()
                .Where(s => s.CompanyId == companyId && s.WarehouseId == warehouseId
                            && ids.Contains(s.ProductId) && !s.IsDeleted)
                .Select(s => new { s.ProductId, s.Quantity })
                .ToListAsync(cancellationToken))
            .GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));

        var shortfalls = products
            .Where(p => wanted[p.Id] > onHand.GetValueOrDefault(p.Id))
            .OrderBy(p => p.Name)
            .Select(p => $"{p.Name}: selling {wanted[p.Id]:0.####}, in stock {onHand.GetValueOrDefault(p.Id):0.####}")
            .ToList();

        return shortfalls.Count == 0
            ? Result.Success()
            : Result.Failure("Not enough stock:\n• " + string.Join("\n• ", shortfalls) +
                             "\nSave as draft, or receive more stock first.");
    }
}
