using System;
using System.Collections.Generic;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// The costing of an import goods declaration. It holds the declared and assessed values,
/// the duties and taxes, the charges, the landed cost of each line, the journal postings
/// and any warnings.
/// </summary>
/// <param name="Lines">The costed lines.</param>
/// <param name="DeclaredForeign">Declared value in foreign currency.</param>
/// <param name="DeclaredRupees">Declared value in rupees.</param>
/// <param name="AssessedRupees">Assessed value in rupees.</param>
/// <param name="StockDuties">Duties carried into the stock cost.</param>
/// <param name="InputSalesTax">Input sales tax.</param>
/// <param name="AdvanceIncomeTax">Advance income tax.</param>
/// <param name="ChargesTotal">Total of the charges.</param>
/// <param name="PaidToCustoms">Amount paid to customs.</param>
/// <param name="LandedTotal">Total landed cost.</param>
/// <param name="Warnings">Warnings raised while costing.</param>
/// <param name="Postings">The journal postings.</param>
public sealed record ImportGdCostingDto(
    IReadOnlyList<ImportGdCostLineDto> Lines,
    decimal DeclaredForeign,
    decimal DeclaredRupees,
    decimal AssessedRupees,
    decimal StockDuties,
    decimal InputSalesTax,
    decimal AdvanceIncomeTax,
    decimal ChargesTotal,
    decimal PaidToCustoms,
    decimal LandedTotal,
    IReadOnlyList<ImportGdPostingDto> Postings,
    IReadOnlyList<string> Warnings);

/// <summary>One line's report on what it cost to bring in.</summary>
public sealed record ImportGdCostLineDto(
    int LineNumber,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    string Unit,
    decimal DeclaredForeign,
    decimal DeclaredRupees,
    decimal AssessedRupees,
    decimal OwnDuties,
    decimal ChargesShare,
    decimal LandedCost,
    decimal UnitCost,
    decimal InputSalesTax,
    decimal AdvanceIncomeTax);

/// <summary>One posting line of its journal.</summary>
public sealed record ImportGdPostingDto(
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    string Description);
