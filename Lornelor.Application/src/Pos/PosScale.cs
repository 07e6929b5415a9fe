namespace Lornelor.Application.Features.Pos;

/// <summary>
/// Scale / weighed-barcode support. An EAN-13 can encode an in-store
/// weighed item instead of a unit barcode:
/// [prefix: 2 (controlled-PLU) | 20 | 21][item code][value][check digit].
/// </summary>
public static class PosScale
{
    /// <summary>Decodes a weighed barcode, or null when the scan isn't a
    /// scale barcode / scale support is off.</summary>
    public static (string ItemCode, decimal Value)? Read(string scan, PosOptions options)
    {
        // Only 13-character all-digit scans continue, so the Parse below never sees a non-digit.
        if (!options.ScaleBarcodes || scan.Length != 13 || !scan.All(char.IsDigit))
            return null;
        var prefix = options.ScalePrefix ?? "";
        // With no prefix configured, every scan is read as a normal barcode.
        if (prefix.Length == 0 || !scan.StartsWith(prefix, StringComparison.Ordinal)) return null;

        var itemDigits = Math.Clamp(options.ScaleItemDigits, 3, 7);
        var valueStart = prefix.Length + itemDigits;
        // Prefix "2" with 5 item digits leaves six value digits; "001250" gives 1.25 as weight.
        var valueDigits = 12 - valueStart;               // everything before the check digit
        // A long prefix plus many item digits can leave too few value digits; such scans are
        // rejected.
        if (valueDigits < 3) return null;

        var item = scan.Substring(prefix.Length, itemDigits);
        var raw = decimal.Parse(scan.Substring(valueStart, valueDigits),
            System.Globalization.CultureInfo.InvariantCulture);
        // A price barcode stores the price; a weight barcode stores grams.
        return (item, options.ScaleValueIsPrice ? raw : raw / 1000m);
    }

    /// <summary>Product code comparison. Scale item codes drop leading
    /// zeros, so "0000040" must match the product coded "40".</summary>
    public static bool SameCode(string productCode, string scaleCode) =>
        string.Equals(productCode, scaleCode, StringComparison.OrdinalIgnoreCase)
        || string.Equals(productCode.TrimStart('0'), scaleCode.TrimStart('0'),
            StringComparison.OrdinalIgnoreCase);
}
