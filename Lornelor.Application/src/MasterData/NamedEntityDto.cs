namespace Lornelor.Application.Features.MasterData;

// Shared shape for entities that carry just Name + Description + IsActive.
// StatusLabel is pre-computed so the page renders it as-is.
public record NamedEntityDto(
    Guid Id,
    string Name,
    string Description,
    bool IsActive)
{
    /// <summary>
    /// Derived from IsActive on every read, so the two never disagree.
    /// </summary>
    public string StatusLabel => IsActive ? "Active" : "Inactive";
}
