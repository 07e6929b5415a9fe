namespace Lornelor.Application.Features.MasterData;

// StatusLabel is "Inactive" exactly when IsActive is false; it is pre-computed
// so the page renders it as-is.
public record UnitDto(
    Guid Id,
    string Name,
    string Symbol,
    bool IsActive)
{
    /// <summary>
    /// Computed on each read, not stored, so it follows IsActive.
    /// </summary>
    public string StatusLabel => IsActive ? "Active" : "Inactive";
}
