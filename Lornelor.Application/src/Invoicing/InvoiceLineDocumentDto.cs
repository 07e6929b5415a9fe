namespace Lornelor.Application.Features.Invoicing;

/// <summary>One line of an invoice document, as the printable invoice and the FBR builder read it.</summary>
/// <param name="LineNumber">The line's position on the invoice.</param>
/// <param name="ProductCode">The product code.</param>
/// <param name="Description">The product description.</param>
/// <param name="Quantity">The quantity in the line's own unit.</param>
/// <param name="UnitPrice">The price per unit.</param>
/// <param name="LineTotal">The line total.</param>
/// <param name="UnitOfMeasure">The line's own unit of measure.</param>
/// <param name="HsCode">The HS code.</param>
/// <param name="SchemeRate">The scheme rate.</param>
/// <param name="DiscountAmount">The line's own discount.</param>
/// <param name="TaxRate">The line's sales tax rate text, e.g. <c>18%</c>.</param>
/// <param name="FbrScenarioId">The FBR scenario the line is declared under.</param>
/// <param name="RetailValue">The retail value a 3rd schedule supply is taxed on.</param>
/// <param name="SroScheduleNo">The SRO schedule number.</param>
/// <param name="SroItemSerialNo">The SRO item serial number.</param>
/// <param name="DisplayQuantity">The quantity text as displayed.</param>
/// <param name="LineDescription">The line's own description.</param>
/// <param name="FbrQuantity">The quantity in the FBR unit, where one is kept.</param>
/// <param name="FbrUnit">The FBR unit, where one is kept.</param>
/// <param name="FbrScenario">The FBR scenario's description, where one is printed.</param>
public record InvoiceLineDocumentDto(
    int LineNumber,
    string ProductCode,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    string? UnitOfMeasure = null,
    string? HsCode = null,
    decimal SchemeRate = 0m,
    decimal DiscountAmount = 0m,
    string? TaxRate = null,
    string? FbrScenarioId = null,
    decimal RetailValue = 0m,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null,
    string? DisplayQuantity = null,
    string? LineDescription = null,
    decimal? FbrQuantity = null,
    string? FbrUnit = null,
    string? FbrScenario = null)
{
    /// <summary>The quantity times the unit price, to 2dp.</summary>
    public decimal GrossAmount => Math.Round(this.Quantity * this.UnitPrice, 2);

    /// <summary>Whether the line carries a positive FBR quantity and an FBR unit.</summary>
    public bool InFbrUnit => this.FbrQuantity is > 0m && !string.IsNullOrWhiteSpace(this.FbrUnit);

    /// <summary>The quantity in the FBR unit where the line has one, else its own quantity.</summary>
    public decimal MainQuantity => this.InFbrUnit ? this.FbrQuantity!.Value : this.Quantity;

    /// <summary>The FBR unit where the line has one, else its own unit of measure.</summary>
    public string? MainUnit => this.InFbrUnit ? this.FbrUnit!.Trim() : this.UnitOfMeasure;

    /// <summary>The rate per FBR unit, to 2dp, where the line has one, else its own unit price.</summary>
    public decimal MainRate => this.InFbrUnit ? Math.Round(this.GrossAmount / this.FbrQuantity!.Value, 2) : this.UnitPrice;
}
