/*
 * Request types whose lower-camel property names are meant to serve directly as the keys of an
 * invoice post, plus a helper that picks the invoice number to encode as a QR code.
 * FbrInvoicePostRequest holds the header and a list of FbrInvoiceItemRequest lines, and each field
 * starts at an empty string or zero rather than null.
 */
using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Fbr;

public sealed class FbrInvoicePostRequest
{
    public string invoiceType { get; set; } = "Sale Invoice";
    public string invoiceDate { get; set; } = string.Empty;
    public string sellerNTNCNIC { get; set; } = string.Empty;
    public string sellerBusinessName { get; set; } = string.Empty;
    public string sellerProvince { get; set; } = string.Empty;
    public string sellerAddress { get; set; } = string.Empty;
    public string buyerNTNCNIC { get; set; } = string.Empty;
    public string buyerBusinessName { get; set; } = string.Empty;
    public string buyerProvince { get; set; } = string.Empty;
    public string buyerAddress { get; set; } = string.Empty;
    public string buyerRegistrationType { get; set; } = string.Empty;
    public string invoiceRefNo { get; set; } = string.Empty;
    public string scenarioId { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, so an invoice with no lines serializes as an empty array, not null.
    /// </summary>
    public List<FbrInvoiceItemRequest> items { get; set; } = [];
}

public sealed class FbrInvoiceItemRequest
{
    public string hsCode { get; set; } = string.Empty;
    public string productDescription { get; set; } = string.Empty;
    public string rate { get; set; } = string.Empty;
    public string uoM { get; set; } = string.Empty;
    public decimal quantity { get; set; }
    public decimal totalValues { get; set; }
    public decimal valueSalesExcludingST { get; set; }
    public decimal fixedNotifiedValueOrRetailPrice { get; set; }
    public decimal salesTaxApplicable { get; set; }
    public decimal salesTaxWithheldAtSource { get; set; }
    /// <summary>
    /// Typed as object, so the serializer writes whatever runtime value is stored: by default the
    /// string "", but a number can be assigned instead.
    /// </summary>
    public object extraTax { get; set; } = string.Empty;
    public decimal furtherTax { get; set; }
    // Petroleum items only; omitted from the JSON when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? petroleumLevyOn { get; set; }
    public string sroScheduleNo { get; set; } = string.Empty;
    public decimal fedPayable { get; set; }
    public decimal discount { get; set; }
    public string saleType { get; set; } = string.Empty;
    public string sroItemSerialNo { get; set; } = string.Empty;
}

// The invoice's QR code payload: FBR's invoice number itself. Null when there is
// nothing scannable to show: empty, or one of LORNELOR's own placeholder values.
public static class FbrInvoiceQrPayload
{
    public static string? Create(string fbrInvoiceNumber)
    {
        if (string.IsNullOrWhiteSpace(fbrInvoiceNumber))
        {
            return null;
        }

        // Trimming first lets padded text such as " FBR pending " match the placeholders, and
        // keeps any returned number free of surrounding whitespace.
        var number = fbrInvoiceNumber.Trim();

        // The match is case-insensitive, so "fbr posted" also gives null, while a real number such
        // as "ABC123" is returned unchanged.
        return number.Equals("FBR pending", StringComparison.OrdinalIgnoreCase)
            || number.Equals("FBR posted", StringComparison.OrdinalIgnoreCase)
            ? null
            : number;
    }
}
