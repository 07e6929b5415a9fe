/*
 * Holds one customer's details as an immutable record; trailing positional fields default to null,
 * so callers may omit them.
 */
namespace Lornelor.Application.Features.Parties;

public record CustomerDetailDto(
    Guid   Id,           string  Code,        string  Name,
    string? Phone,       string? Email,       string? Address,
    string? NTNCNIC,     string? Province,    string? RegistrationType,
    decimal CreditLimit, decimal OutstandingBalance,
    bool    IsActive,
    string? SalesTaxRegistrationNo = null,
    string? Cnic                   = null,
    string? City                   = null,
    string? AdvanceTaxSection      = null,
    string? EditStamp              = null,
    string? PrintName              = null,
    Guid?   ParentCustomerId       = null)
{
    /// <summary>
    /// Set only by object initializer or with expression, not the constructor; left null otherwise.
    /// </summary>
    public Guid?   RouteId    { get; init; }
    public string? ShopType   { get; init; }
    /// <summary>
    /// Zero when omitted.
    /// </summary>
    public int     CreditDays { get; init; }
}
