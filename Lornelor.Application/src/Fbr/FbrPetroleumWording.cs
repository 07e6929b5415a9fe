/*
 * Writes the petroleum levy basis into every petroleum line of an already built invoice JSON
 * string. Any failure leaves the JSON text unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lornelor.Application.Features.Fbr;

public static class FbrPetroleumWording
{
    /// <summary>
    /// A plain case-insensitive text search over the raw JSON, so the phrase anywhere in the text
    /// passes. It is only a cheap gate before parsing.
    /// </summary>
    public static bool HasPetroleum(string fbrInvoiceJson) =>
        fbrInvoiceJson.Contains("Petroleum Products", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets the levy basis on every petroleum item of the invoice JSON.
    /// No-op on non-petroleum invoices.
    /// </summary>
    public static string Apply(string fbrInvoiceJson, string? levyOn)
    {
        if (!HasPetroleum(fbrInvoiceJson))
        {
            return fbrInvoiceJson;
        }

        try
        {
            if (JsonNode.Parse(fbrInvoiceJson) is not JsonObject document
                || document["items"] is not JsonArray items)
            {
                return fbrInvoiceJson;
            }

            var changed = false;

            foreach (var item in items.OfType<JsonObject>())
            {
                // A missing saleType passes null. A non-string value makes GetValue throw
                // InvalidOperationException, which the catch below turns into returning the input.
                if (!FbrSaleTypes.IsPetroleum(item["saleType"]?.GetValue<string>()))
                {
                    continue;
                }

                item["petroleumLevyOn"] = FbrPetroleumLevy.Normalize(levyOn);
                changed = true;
            }

            // Re-serializing can change formatting, so the original text is kept when no item
            // matched.
            return changed ? document.ToJsonString() : fbrInvoiceJson;
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or JsonException)
        {
            return fbrInvoiceJson;
        }
    }
}
