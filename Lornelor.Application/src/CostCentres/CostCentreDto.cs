namespace Lornelor.Application.Features.CostCentres;

/// <summary>One cost centre, with its period figures when they were asked for.</summary>
public record CostCentreDto(Guid Id, string Code, string Name, bool IsActive)
{
    /// <summary>
    /// Code and Name are joined with a dash for lists and pickers.
    /// </summary>
    public string Label => Code + " — " + Name;

    public string? Kind { get; init; }
    public Guid? ParentId { get; init; }
    public string? ParentName { get; init; }
    public string? Manager { get; init; }
    public string? Location { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }
    public decimal AnnualBudget { get; init; }
    public string? Notes { get; init; }

    /// <summary>
    /// Both stay 0 unless figures were requested, and also when nothing was posted to the centre
    /// this year; the two cases look alike.
    /// </summary>
    public decimal Income { get; init; }
    public decimal Expenses { get; init; }

    public decimal Net => Income - Expenses;

    /// <summary>Expenses as a share of the annual budget, or null when no budget is set.</summary>
    public decimal? BudgetUsedPercent =>
        AnnualBudget > 0m ? Math.Round(Expenses / AnnualBudget * 100m, 1) : null;

    /// <summary>
    /// False when no budget is set, and spending exactly the budget is not over. A budget of 20,000
    /// with expenses of 25,000 is 125.0 percent used and true.
    /// </summary>
    public bool OverBudget => AnnualBudget > 0m && Expenses > AnnualBudget;
}

public static class CostCentreKinds
{
    public static IReadOnlyList<string> All { get; } =
    [
        "Branch",
        "Department",
        "Project",
        "Salesman",
        "Region",
        "Product line",
        "Customer group",
        "Vehicle",
        "Machine",
        "Other"
    ];
}
