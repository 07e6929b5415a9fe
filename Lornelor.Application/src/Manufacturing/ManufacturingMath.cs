namespace Lornelor.Application.Features.Manufacturing;

/// <summary>One input of a recipe: a quantity of a product.</summary>
public sealed record RecipeComponent(
    Guid ProductId, string Code, string Name, string Unit,
    decimal Quantity, decimal WastePercent)
{
    /// <summary>The quantity to issue for one batch, allowing for waste.</summary>
    public decimal WithWaste => Math.Round(Quantity * (1 + WastePercent / 100), 4);
}

/// <summary>A recipe with its components.</summary>
public sealed record RecipeDto(
    Guid Id,
    string Name,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal OutputQuantity,
    IReadOnlyList<RecipeComponent> Components,
    decimal LabourCost,
    decimal OverheadCost,
    string? Notes,
    bool IsActive,
    decimal MaterialsCost)
{
    /// <summary>What the batch will cost to put on the floor.</summary>
    public decimal BatchCost => MaterialsCost + LabourCost + OverheadCost;

    /// <summary>What one unit of output comes to.</summary>
    public decimal CostPerUnit =>
        OutputQuantity > 0 ? Math.Round(BatchCost / OutputQuantity, 2) : 0;
}
