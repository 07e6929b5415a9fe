/*
 * Describes the lines and the document of a stock count, and builds a document DTO from a stored
 * StockCount entity. The count lines are stored as JSON text on the entity. Parse turns that text
 * back into StockCountLine records, and ToDtoAsync adds the warehouse name looked up by id. The
 * counted-line and difference counts, and each line's difference, are computed from the lines
 * whenever they are read.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

    /// <summary>Satu baris hitung: qty sistem saat mulai vs qty hitung fisik.</summary>
    public sealed record StockCountLine(System.Guid ProductId, string Code, string Name, string Unit, decimal SystemQuantity, decimal? CountedQuantity, decimal UnitCost)
    {
        /// <summary>
        /// A line not yet counted has a difference of 0. For example, system 10 and counted 7 gives
        /// -3, which is a shortage.
        /// </summary>
        public decimal Difference { get => CountedQuantity is decimal c ? c - SystemQuantity : 0m; }
        /// <summary>
        /// The value is rounded to 2 decimals with midpoint-to-even rounding. For example, -3 ×
        /// 12.505 = -37.515, which becomes -37.52.
        /// </summary>
        public decimal DifferenceValue { get => Math.Round(Difference * UnitCost, 2); }
    }

    /// <summary>Dokumen hasil hitung.</summary>
    public sealed record StockCountDto(System.Guid Id, string DocumentNumber, System.Guid WarehouseId, string Warehouse, System.DateTime CountDate, string Notes, Lornelor.Domain.Entities.StockCountStatus Status, System.Collections.Generic.IReadOnlyList<Lornelor.Application.Features.Inventory.StockCountLine> Lines, decimal ShortageValue, decimal SurplusValue)
    {
        /// <summary>
        /// Lines counted as zero still count here, because only a null count is excluded.
        /// </summary>
        public int Counted { get => System.Linq.Enumerable.Count<Lornelor.Application.Features.Inventory.StockCountLine>(Lines, l => l.CountedQuantity is not null); }
        /// <summary>
        /// Lines not yet counted never add to this, because their Difference is 0.
        /// </summary>
        public int Differences { get => System.Linq.Enumerable.Count<Lornelor.Application.Features.Inventory.StockCountLine>(Lines, l => l.Difference != 0m); }
    }

internal static class StockCountStore
{
    /// <summary>
    /// The JSON literal null gives an empty list instead of null. Malformed text makes the
    /// deserializer throw.
    /// </summary>
    public static System.Collections.Generic.List<Lornelor.Application.Features.Inventory.StockCountLine> Parse(string json)
        => System.Text.Json.JsonSerializer.Deserialize<
               System.Collections.Generic.List<Lornelor.Application.Features.Inventory.StockCountLine>>(json)
           ?? new System.Collections.Generic.List<Lornelor.Application.Features.Inventory.StockCountLine>();

    public static async System.Threading.Tasks.Task<Lornelor.Application.Features.Inventory.StockCountDto> ToDtoAsync(
        Lornelor.Application.Common.Interfaces.IApplicationDbContext db, Lornelor.Domain.Entities.StockCount c,
        System.Threading.CancellationToken ct)
    {
        // A missing warehouse gives an empty name instead of an error. ShortageValue and
        // SurplusValue are copied from the entity and are not recomputed from the parsed lines.
        var wh = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions
            .FirstOrDefaultAsync(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Warehouses).Where(w => w.Id == c.WarehouseId).Select(w => w.Name), ct) ?? "";
        return new StockCountDto(c.Id, c.DocumentNumber, c.WarehouseId, wh, c.CountDate, c.Notes,
            c.Status, Parse(c.LinesJson), c.ShortageValue, c.SurplusValue);
    }
}
