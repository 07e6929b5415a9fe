namespace Lornelor.Application.Features.Company;

/// <summary>
/// The shape of a branch's invoice numbers, and the test that says whether a number belongs to
/// it.
/// </summary>
public sealed record BranchSeries
{
    public string Prefix { get; init; } = string.Empty;
    public int Digits { get; init; } = 6;
    public string Suffix { get; init; } = string.Empty;

    /// <summary>The number formatted with this shape.</summary>
    public string Format(int number) => $"{Prefix.Trim()}{number.ToString().PadLeft(Math.Clamp(Digits, 1, 9), '0')}{Suffix.Trim()}";

    /// <summary>The number inside an invoice number, or null when the invoice number is
    /// not of this shape or the part between prefix and suffix is not a number of
    /// one to nine digits.</summary>
    public int? NumberIn(string invoiceNumber)
    {
        // Both parts are trimmed the same way Format trims them, so a number Format produced
        // always matches.
        string prefix = Prefix.Trim();
        string suffix = Suffix.Trim();
        // The strict length test leaves at least one character between prefix and suffix. It also
        // keeps the slice from running backwards when prefix and suffix overlap, as in "A" with
        // prefix and suffix both "A".
        if (invoiceNumber.Length <= prefix.Length + suffix.Length
            || !invoiceNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || !invoiceNumber.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var middle = invoiceNumber[prefix.Length..^suffix.Length];
        // Nine digits at most keeps the parse below int.MaxValue. With Prefix "INV-", "INV-000042"
        // gives 42.
        return middle.Length is > 0 and <= 9 && middle.All(char.IsDigit) ? int.Parse(middle) : null;
    }
}

/// <summary>
/// How documents are numbered: what goes after the number, whether the running number is
/// left to the system, and the service-invoice series beside the goods one.
/// </summary>
public sealed record DocumentNumberingOptions
{
    public string Suffix { get; init; } = string.Empty;
    public bool AutoNumber { get; init; } = true;
    public bool ServiceSeries { get; init; }
    /// <summary>
    /// A blank prefix falls back to "SRV-" in ServiceNumbers.
    /// </summary>
    public string ServicePrefix { get; init; } = "SRV-";
    public int ServiceDigits { get; init; } = 6;

    /// <summary>The service series as a shape, for the same number test and formatting.</summary>
    public BranchSeries ServiceNumbers => new()
    {
        Prefix = string.IsNullOrWhiteSpace(ServicePrefix) ? "SRV-" : ServicePrefix.Trim(),
        Digits = ServiceDigits
    };
}
