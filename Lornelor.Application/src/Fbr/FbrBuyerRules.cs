using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// IRIS registration-status rules for B2B buyers (SN001 vs SN002).
/// Unregistered and End Consumer count as Unregistered; everything else normalizes to Registered.
/// </summary>
public static class FbrBuyerRules
{
    public const string Registered = "Registered";
    public const string Unregistered = "Unregistered";
    public const string EndConsumer = "End Consumer";

    /// <summary>True when the buyer is an end consumer.</summary>
    public static bool IsEndConsumer(string? registrationType)
        => string.Equals(registrationType?.Trim(), EndConsumer, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// FBR rules for retailer invoices and/or end-consumer buyers: no further tax, no
    /// advance income tax (236G/236H). Returns null when rules do not apply.
    /// </summary>
    public static string? EndConsumerTaxError(
        string? registrationType,
        IEnumerable<string> lineScenarioIds,
        decimal furtherTaxPercent,
        decimal furtherTaxAmount,
        decimal advanceTaxPercent,
        decimal advanceTaxAmount)
    {
        // Materialised once because it is read by both Count and All.
        var scenarios = lineScenarioIds.ToList();
        // Count > 0 is needed because All is true on an empty list; with no lines, only an
        // end-consumer buyer makes the rules apply.
        var applies = IsEndConsumer(registrationType)
            || (scenarios.Count > 0 && scenarios.All(FbrScenarios.IsRetailer));

        if (!applies)
            return null;

        // Further tax is checked first, so when both taxes are set only this message is returned.
        // Only positive values are rejected.
        if (furtherTaxPercent > 0m || furtherTaxAmount > 0m)
            return "This is a sale to an end consumer: no further tax is charged. Set further tax to 0.";

        if (advanceTaxPercent > 0m || advanceTaxAmount > 0m)
            return "This is a sale to an end consumer: no advance tax (236G / 236H) is charged. Set advance tax to 0.";

        return null;
    }

    /// <summary>
    /// Maps Unregistered and End Consumer to Unregistered.
    /// Everything else, including empty values, is Registered.
    /// </summary>
    public static string NormalizeRegistrationType(string? value)
    {
        // A blank registration type counts as Registered.
        if (string.IsNullOrWhiteSpace(value))
            return Registered;

        var trimmed = value.Trim();
        // End Consumer is folded into Unregistered; IsEndConsumer does its own trimming.
        if (trimmed.Equals(Unregistered, StringComparison.OrdinalIgnoreCase) || IsEndConsumer(value))
            return Unregistered;

        return Registered;
    }

    /// <summary>Digits only — NTN (7) or CNIC (13) as entered.</summary>
    public static string DigitsOnly(string? ntnCnic)
    {
        if (string.IsNullOrWhiteSpace(ntnCnic))
            return string.Empty;

        // Example: "12345-6789012-3" becomes "1234567890123", which is 13 digits and so a CNIC.
        return new string(ntnCnic.Where(char.IsDigit).ToArray());
    }

    /// <summary>True when the buyer identifier is a 7-digit NTN (registered business).</summary>
    public static bool IsSevenDigitNtn(string? ntnCnic) => DigitsOnly(ntnCnic).Length == 7;

    /// <summary>True when the buyer identifier is a 13-digit CNIC (individual).</summary>
    public static bool IsThirteenDigitCnic(string? ntnCnic) => DigitsOnly(ntnCnic).Length == 13;

    /// <summary>
    /// Unregistered registration type OR 13-digit CNIC individual.
    /// </summary>
    public static bool LooksUnregistered(string? registrationType, string? ntnCnic)
        => NormalizeRegistrationType(registrationType) == Unregistered || IsThirteenDigitCnic(ntnCnic);

    /// <summary>Scenario SN001: buyer must be FBR-registered (7-digit NTN, not Unregistered).</summary>
    public static bool IsRegisteredBuyerScenario(string? scenarioId)
        => string.Equals(scenarioId, "SN001", StringComparison.OrdinalIgnoreCase);

    /// <summary>Scenario SN002: buyer is unregistered (CNIC or equivalent per FBR).</summary>
    public static bool IsUnregisteredBuyerScenario(string? scenarioId)
        => string.Equals(scenarioId, "SN002", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<string> AllProvinces => Provinces;

    /// <summary>
    /// Returns the canonical spelling from the list, then tries an alias, and otherwise returns the
    /// trimmed input unchanged. Example: "kpk" becomes "Khyber Pakhtunkhwa". Blank input gives an
    /// empty string.
    /// </summary>
    public static string NormalizeProvince(string? province)
    {
        if (string.IsNullOrWhiteSpace(province))
            return string.Empty;

        var trimmed = province.Trim();
        var exact = Provinces.FirstOrDefault(
            p => p.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        if (ProvinceAliases.TryGetValue(trimmed, out var aliased))
            return aliased;

        return trimmed;
    }

    /// <summary>Validates scenario choice against buyer registration status and NTN/CNIC length.</summary>
    public static Result ValidateScenario(string? scenarioId, string? registrationType, string? ntnCnic)
    {
        var normalizedType = NormalizeRegistrationType(registrationType);
        var digits = DigitsOnly(ntnCnic);

        // SN001 checks run in order (Unregistered type, then a 13-digit number, then anything
        // other than 7 digits), and the first one that fails is returned.
        if (IsRegisteredBuyerScenario(scenarioId))
        {
            if (normalizedType == Unregistered)
                return Result.Failure(
                    "SN001 is for registered buyers. This customer is Unregistered. "
                    + "Use scenario SN002, or set the customer to Registered with a 7-digit NTN.");

            // A 13-digit CNIC is rejected here even when the type says Registered.
            if (digits.Length == 13)
                return Result.Failure(
                    "SN001 is for FBR-registered buyers with a 7-digit NTN. "
                    + "This customer has a 13-digit CNIC, so IRIS treats them as unregistered. "
                    + "Enter their NTN on the customer, or switch the scenario to SN002.");

            if (digits.Length != 7)
                return Result.Failure(
                    "SN001 requires a 7-digit buyer NTN. Update the customer's NTN/CNIC.");
        }

        // SN002 fails only for a Registered buyer with exactly 7 digits; a Registered buyer with a
        // CNIC or no number passes. Other scenario ids are not checked.
        if (IsUnregisteredBuyerScenario(scenarioId) && normalizedType == Registered && digits.Length == 7)
            return Result.Failure(
                "SN002 is for unregistered buyers. This customer has a 7-digit NTN. "
                + "Use scenario SN001, or set the customer to Unregistered.");

        return Result.Success();
    }

    /// <summary>
    /// These are the canonical spellings returned by NormalizeProvince and exposed through
    /// AllProvinces.
    /// </summary>
    private static readonly string[] Provinces =
    [
        "Sindh",
        "Punjab",
        "Khyber Pakhtunkhwa",
        "Balochistan",
        "Islamabad Capital Territory",
        "Gilgit Baltistan",
        "Azad Jammu and Kashmir"
    ];

    /// <summary>
    /// Keys are matched case-insensitively, so "kp" and "Kp" also resolve.
    /// </summary>
    private static readonly Dictionary<string, string> ProvinceAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KPK"] = "Khyber Pakhtunkhwa",
        ["KP"] = "Khyber Pakhtunkhwa",
        ["NWFP"] = "Khyber Pakhtunkhwa",
        ["Khyber Pakhtoonkhwa"] = "Khyber Pakhtunkhwa",
        ["ICT"] = "Islamabad Capital Territory",
        ["Islamabad"] = "Islamabad Capital Territory",
        ["Federal"] = "Islamabad Capital Territory",
        ["AJK"] = "Azad Jammu and Kashmir",
        ["Azad Kashmir"] = "Azad Jammu and Kashmir",
        ["Azad Jammu & Kashmir"] = "Azad Jammu and Kashmir",
        ["GB"] = "Gilgit Baltistan",
        ["Gilgit-Baltistan"] = "Gilgit Baltistan",
        ["Baluchistan"] = "Balochistan"
    };
}
