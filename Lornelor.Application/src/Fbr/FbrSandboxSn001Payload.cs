/*
 * Builds the JSON body for FBR scenario SN001 as a single string. Only the four seller fields come
 * from the caller; the invoice header, the buyer and the one item line are fixed here. The
 * Default* constants give callers seller values to pass in, and BuildJson also reuses two of them
 * for the buyer's province and address.
 */
using System.Text.Json.Nodes;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// FBR SN001 Sandbox — "Goods at STANDARD RATE to registered buyers" (the default sale type).
/// Single source of truth for the JSON body posted to the FBR sandbox validate endpoint.
/// </summary>
public static class FbrSandboxSn001Payload
{
    public const string ScenarioId = "SN001";

    public const string DefaultSellerBusinessName = "Company 8";
    public const string DefaultSellerProvince = "Sindh";
    public const string DefaultSellerNtnCnic = "8885801";
    public const string DefaultSellerAddress = "Karachi";

    /// <summary>
    /// Each argument is trimmed before it is stored, so a null argument throws a
    /// NullReferenceException instead of becoming an empty field.
    /// </summary>
    public static string BuildJson(
        string sellerBusinessName,
        string sellerProvince,
        string sellerNtnCnic,
        string sellerAddress)
    {
        var root = new JsonObject
        {
            ["invoiceType"] = "Sale Invoice",
            ["invoiceDate"] = "2025-05-10",
            ["sellerBusinessName"] = sellerBusinessName.Trim(),
            ["sellerProvince"] = sellerProvince.Trim(),
            ["sellerNTNCNIC"] = sellerNtnCnic.Trim(),
            ["sellerAddress"] = sellerAddress.Trim(),
            ["buyerNTNCNIC"] = "2046004",
            ["buyerBusinessName"] = "FERTILIZER MANUFAC IRS NEW",
            ["buyerProvince"] = DefaultSellerProvince,
            ["buyerAddress"] = DefaultSellerAddress,
            ["invoiceRefNo"] = "",
            ["scenarioId"] = ScenarioId,
            ["buyerRegistrationType"] = "Registered"
        };

        var items = new JsonArray
        {
            new JsonObject
            {
                // The tax figures agree with each other: an 18% rate on a valueSalesExcludingST of
                // 1000 gives the salesTaxApplicable of 180.
                ["hsCode"] = "0101.2100",
                ["productDescription"] = "test",
                ["rate"] = "18%",
                ["uoM"] = "Numbers, pieces, units",
                ["quantity"] = 400,
                ["totalValues"] = 0,
                ["valueSalesExcludingST"] = 1000,
                ["fixedNotifiedValueOrRetailPrice"] = 0d,
                ["salesTaxApplicable"] = 180,
                ["salesTaxWithheldAtSource"] = 0,
                ["extraTax"] = "",
                ["furtherTax"] = 0,
                ["sroScheduleNo"] = "",
                ["fedPayable"] = 0,
                ["discount"] = 0,
                ["saleType"] = "Goods at standard rate (default)",
                ["sroItemSerialNo"] = ""
            }
        };

        root["items"] = items;
        // The item array is attached only after the root is built, and the JSON is then written
        // compactly with the default serializer options.
        return root.ToJsonString();
    }
}
