/*
 * Immutable input records for capturing an import Goods Declaration: levies, declared lines that
 * each carry their own levy list, and extra charges posted to a credit account code and spread as
 * landed cost (prorated by default).
 */
namespace Lornelor.Application.Features.Purchases;

using Lornelor.Domain.Entities;

/// <summary>
/// Capture-form DTOs for an import Goods Declaration.
/// </summary>
public sealed record ImportGdLevyInput(
    string Code,
    decimal? RatePercent,
    decimal Amount);

/// <summary>
/// Product, quantity, declared foreign unit price and levies must be given; every other detail
/// defaults to null when omitted.
/// </summary>
public sealed record ImportGdLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal DeclaredUnitPriceForeign,
    IReadOnlyList<ImportGdLevyInput> Levies,
    string? HsCode = null,
    string? Description = null,
    string? Unit = null,
    decimal? WeightKg = null,
    decimal? DeclaredForeign = null,
    decimal? AssessedUnitPriceForeign = null,
    decimal? AssessedRupees = null,
    string? SroText = null,
    string? BatchNo = null,
    DateTime? MfgDate = null,
    DateTime? ExpiryDate = null);

/// <summary>
/// A freight/insurance/clearance-agent charge absorbed as the landed-cost
/// spread.
/// </summary>
public sealed record ImportGdChargeInput(
    string Description,
    decimal Amount,
    string CreditAccountCode,
    ImportChargeSpread Spread = ImportChargeSpread.Prorated,
    string? Reference = null);
