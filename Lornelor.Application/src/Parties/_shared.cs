/*
 * Immutable records carry supplier details and party statement lines; the trailing supplier tax
 * and registration fields default to null, so callers may omit them.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Parties;

public record SupplierDetailDto(
    Guid Id,
    string Code,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    decimal CreditLimit,
    decimal OutstandingBalance,
    bool IsActive,
    string? NTNCNIC = null,
    string? Province = null,
    string? RegistrationType = null,
    string? SalesTaxRegistrationNo = null,
    string? Cnic = null,
    string? City = null,
    string? WithholdingSection = null,
    string? WithholdingExemption = null,
    string? EditStamp = null,
    string? PrintName = null);

/// <summary>
/// Debit, Credit and Balance are stored exactly as supplied; the record never computes the running
/// balance.
/// </summary>
public record PartyStatementLineDto(
    DateTime Date,
    string DocumentNumber,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    string? Items = null)
{
    /// <summary>
    /// Whitespace-only Items still counts as having items.
    /// </summary>
    public bool HasItems => !string.IsNullOrEmpty(Items);
}
