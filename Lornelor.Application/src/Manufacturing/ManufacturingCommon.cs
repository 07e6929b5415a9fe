/*
 * Holds the production order shape, the ledger accounts that manufacturing posts to, and helpers
 * that turn stored orders into DTOs or undo their postings. Each order keeps its materials as
 * JSON, which is deserialized here when a DTO is built. Account helpers pick a parent group code
 * from the company's chart, then hand creation to the payroll account helper. ReverseAsync posts a
 * mirror entry against the same production order.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Manufacturing;

/// <summary>A raw material line on a production order: what is needed, what
/// has been issued, and its value.</summary>
public sealed record ProductionMaterial(Guid ProductId, string Code, string Name, string Unit,
    decimal Required, decimal Issued, decimal Cost);

/// <summary>A production order with its materials and costs.</summary>
public sealed record ProductionOrderDto(Guid Id, string DocumentNumber, Guid? RecipeId,
    Guid ProductId, string ProductName, Guid WarehouseId, string Warehouse,
    Guid MaterialsWarehouseId, string MaterialsWarehouse, DateTime Date,
    decimal PlannedQuantity, decimal ProducedQuantity,
    IReadOnlyList<ProductionMaterial> Materials, decimal MaterialsCost, decimal LabourCost,
    decimal OverheadCost, decimal WastageCost, ProductionStatus Status, string? Notes)
{
    /// <summary>
    /// Wastage is left out of the total cost and is only subtracted in the unit cost.
    /// </summary>
    public decimal TotalCost => MaterialsCost + LabourCost + OverheadCost;
    /// <summary>
    /// For example, a total of 1000, wastage of 100 and 300 produced give (1000 - 100) / 300 =
    /// 3.0000. The value is rounded to 4 places and is 0 when nothing has been produced.
    /// </summary>
    public decimal UnitCost => ProducedQuantity > 0
        ? Math.Round((TotalCost - WastageCost) / ProducedQuantity, 4) : 0;
}

/// <summary>
/// The account names serve as the keys by which accounts are found or created.
/// </summary>
public static class ManufacturingAccounts
{
    public const string WorkInProgress = "Work in Progress";
    public const string LabourAbsorbed = "Production Labour Absorbed";
    public const string OverheadsAbsorbed = "Production Overheads Absorbed";
    public const string Wastage = "Production Wastage";

    /// <summary>Ensure a posting account exists under the first of the given
    /// groups that is present in the chart, or under the first one.</summary>
    public static async Task<string> EnsureAsync(IApplicationDbContext db, Guid companyId,
        string name, string[] groups, AccountType type, string? deviceId, string? userId,
        CancellationToken ct)
    {
        // Only the company's non-deleted group accounts are read, because only those can be
        // parents.
        var groupCodes = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.IsGroup)
            .Select(a => a.Code).ToListAsync(ct);
        // The first preferred code that exists in the chart wins. If none exists, groups[0] is
        // used anyway, so the array must not be empty.
        var parent = groups.FirstOrDefault(groupCodes.Contains) ?? groups[0];
        return await PayrollAccounts.EnsureAsync(db, companyId, name, parent, type,
            deviceId, userId, ct);
    }

    /// <summary>
    /// The work-in-progress asset account goes under group 1104 if it exists, otherwise under 1130.
    /// </summary>
    public static Task<string> WipAsync(IApplicationDbContext db, Guid companyId,
        string? deviceId, string? userId, CancellationToken ct) =>
        EnsureAsync(db, companyId, WorkInProgress, ["1104", "1130"], AccountType.Asset,
            deviceId, userId, ct);
}

internal static class ManufacturingStore
{
    /// <summary>
    /// A JSON null gives an empty list, while malformed JSON makes the deserializer throw.
    /// </summary>
    public static List<RecipeComponent> Components(string json) =>
        JsonSerializer.Deserialize<List<RecipeComponent>>(json) ?? [];

    public static List<ProductionMaterial> Materials(string json) =>
        JsonSerializer.Deserialize<List<ProductionMaterial>>(json) ?? [];

    public static async Task<ProductionOrderDto> ToDtoAsync(
        IApplicationDbContext db, ProductionOrder o, CancellationToken ct)
    {
        // An unknown warehouse id yields an empty name instead of failing.
        var warehouse = await db.Warehouses.AsNoTracking()
            .Where(w => w.Id == o.WarehouseId).Select(w => w.Name).FirstOrDefaultAsync(ct) ?? "";
        // When materials come from the output warehouse, the name already found is reused and no
        // second query is run.
        var materialsWarehouse = o.MaterialsFrom == o.WarehouseId ? warehouse
            : await db.Warehouses.AsNoTracking().Where(w => w.Id == o.MaterialsFrom)
                .Select(w => w.Name).FirstOrDefaultAsync(ct) ?? "";
        return new(o.Id, o.DocumentNumber, o.RecipeId, o.ProductId, o.ProductName,
            o.WarehouseId, warehouse, o.MaterialsFrom, materialsWarehouse, o.Date,
            o.PlannedQuantity, o.ProducedQuantity, Materials(o.MaterialsJson),
            o.MaterialsCost, o.LabourCost, o.OverheadCost, o.WastageCost, o.Status, o.Notes);
    }

    /// <summary>Reverses a posted journal entry's lines against the production
    /// order.</summary>
    public static async Task ReverseAsync(IApplicationDbContext db,
        IAccountingService accounting, Guid companyId, Guid entryId, DateTime date,
        string text, Guid orderId, string number, string? userId, CancellationToken ct)
    {
        var lines = await db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntryId == entryId && !l.IsDeleted).ToListAsync(ct);
        // If the entry has no remaining lines, nothing is posted.
        if (lines.Count > 0)
        {
            // Each line's debit and credit amounts are swapped, so every account is brought back
            // by the same amount. The date is cut to the day.
            await accounting.PostJournalEntryAsync(companyId, date.Date,
                JournalEntryType.General, text,
                [.. lines.Select(l => new JournalLineRequest(l.AccountCode, l.CreditAmount,
                    l.DebitAmount, $"Cancelled: {l.Description}"))],
                DocumentReferenceType.Production, orderId, number, userId, ct);
        }
    }
}
