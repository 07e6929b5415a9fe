namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// The tax figures for one line of a printed invoice.
/// </summary>
/// <param name="Discount">The line's discount amount.</param>
/// <param name="ValueExcludingTax">The value the tax is charged on.</param>
/// <param name="RateText">The line's tax rates written out.</param>
/// <param name="SalesTax">This line's sales tax.</param>
/// <param name="TypeOfSale">The line's type of sale.</param>
/// <param name="SroNote">The SRO note for the line, null when none applies.</param>
public sealed record InvoiceLineTax(
    InvoiceLineDocumentDto Line,
    decimal Discount,
    decimal ValueExcludingTax,
    string RateText,
    decimal SalesTax,
    string TypeOfSale,
    string? SroNote)
{
    /// <summary>
    /// This is a plain sum, so 1,000 excluding tax plus 180 sales tax gives 1,180. Discount plays
    /// no part here.
    /// </summary>
    public decimal ValueIncludingTax => ValueExcludingTax + SalesTax;
}

/// <summary>
/// One row of the tax box: a rate, the value charged at it and the tax on it.
/// </summary>
public sealed record InvoiceTaxSummary(
    string Label,
    string RateText,
    decimal ValueExcludingTax,
    decimal SalesTax);
