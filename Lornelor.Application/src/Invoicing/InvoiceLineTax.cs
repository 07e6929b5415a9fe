namespace Lornelor.Application.Features.Invoicing;

/// <summary>One line of an invoice's tax analysis: its rate, its value excluding tax and its sales tax.</summary>
/// <param name="Line">The line the analysis is of.</param>
/// <param name="ComplementaryDiscount">The line's own discount plus its share of the invoice discount.</param>
/// <param name="ValueExcludingTax">The line total, its share of the invoice discount removed.</param>
/// <param name="RateText">The line's rate, as the invoice prints it in the Rate column.</param>
/// <param name="SalesTax">The tax printed against the line, by the FBR slab.</param>
/// <param name="TypeOfSale">The line's Type of Sale, named the way the invoice prints it.</param>
/// <param name="SroNote">The SRO schedule number and serial number the line is declared against, for the Reductions
/// and SROs panel; <c>null</c> where it is on no SRO.</param>
public record InvoiceLineTax(
    InvoiceLineDocumentDto Line,
    decimal ComplementaryDiscount,
    decimal ValueExcludingTax,
    string RateText,
    decimal SalesTax,
    string TypeOfSale,
    string? SroNote);

/// <summary>One slab of an invoice's tax summary: a rate, with the value and tax that rate covers.</summary>
/// <param name="Label">The first-column label, as the summary prints it.</param>
/// <param name="RateText">The rate the slab is charged at.</param>
/// <param name="ValueExcludingTax">The summed value excluding tax of the lines at the rate.</param>
/// <param name="SalesTax">The summed sales tax of the lines at the rate.</param>
public record InvoiceTaxSummary(string Label, string RateText, decimal ValueExcludingTax, decimal SalesTax);
