namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>
/// Which of a client's customers/suppliers we may use — one rule, everywhere.
/// </summary>
public sealed record PartyLimit
{
    public PartyAccess Access { get; init; }
    public List<Guid> Ids { get; init; } = new();

    /// <summary>
    /// Any other Access value allows every id. An empty Ids list under Only allows none.
    /// </summary>
    public bool Allows(Guid id) => Access switch
    {
        PartyAccess.Only => Ids.Contains(id),
        PartyAccess.AllExcept => !Ids.Contains(id),
        _ => true,
    };
}
