namespace Lornelor.Application.Features.Parties;

public partial record PartyDto(
    Guid    Id,
    string  Code,
    string  Name,
    string? Phone,
    string? Email,
    decimal CreditLimit,
    decimal OutstandingBalance,
    bool    IsActive,
    string? PrintName                   = null,
    Guid?   ParentId                    = null,
    string? ParentName                  = null,
    decimal? BalanceWithSubCustomers    = null)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an initializer and stays false
    /// otherwise; it still counts in record equality but not in Deconstruct.
    /// </summary>
    public bool IsBlocked { get; init; } = false;
    /// <summary>Name shown on invoices. Falls back to Name if PrintName not set.</summary>
    public string NameOnInvoice => string.IsNullOrWhiteSpace(PrintName) ? Name : PrintName!;

    /// <summary>Full display name for sub-customers: ParentName › Name</summary>
    public string FullName => ParentName is { Length: > 0 } ? $"{ParentName} › {Name}" : Name;
}
