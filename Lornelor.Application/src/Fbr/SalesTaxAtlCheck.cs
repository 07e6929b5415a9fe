using MediatR;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Whether one NTN, CNIC or STRN is an active taxpayer on FBR's sales tax Active Taxpayer List.
/// </summary>
public sealed record SalesTaxAtlNumber(string Number, bool? Active, string Error, string? Strn = null)
{
    /// <summary>
    /// The number's own kind — an <c>STRN</c> when it is the same number as the given STRN,
    /// else from its digit count.
    /// </summary>
    public string Kind => SalesTaxAtlCheck.KindOf(Number, Strn);

    public string Text => Active switch
    {
        true => $"{Kind} {Number}: Active",
        false => $"{Kind} {Number}: In-Active",
        _ => $"{Kind} {Number}: couldn't check" + (string.IsNullOrWhiteSpace(Error) ? "" : $" ({Error})"),
    };
}

/// <summary>
/// FBR's sales tax Active Taxpayer List on a date, for all the numbers checked.
/// </summary>
public sealed record SalesTaxAtlAnswer(
    bool? Active,
    IReadOnlyList<SalesTaxAtlNumber> Numbers,
    DateTime Date)
{
    /// <summary>
    /// The first number found active on the list.
    /// </summary>
    public string? ActiveNumber => Numbers.FirstOrDefault(n => n.Active == true)?.Number;

    public string Status => Active switch
    {
        true => "Sales tax ATL: Active",
        false => "Sales tax ATL: In-Active",
        _ => Numbers.Count == 0
            ? "Sales tax ATL: no NTN/CNIC"
            : "Sales tax ATL: couldn't check",
    };

    public string Detail => Numbers.Count == 0
        ? "Add the NTN, the CNIC or the STRN to check FBR's sales tax Active Taxpayer List."
        : $"{string.Join(" · ", Numbers.Select(n => n.Text))} · sales tax Active Taxpayer List on {Date:dd-MMM-yyyy}";
}

public static class SalesTaxAtlCheck
{
    /// <summary>
    /// What an NTN or CNIC is, by its digit count: a 13-digit number is the taxpayer's CNIC
    /// rather than their NTN. One that is the same number as the given STRN is an STRN
    /// regardless of its digits.
    /// </summary>
    public static string KindOf(string number, string? strn = null)
    {
        var digits = number.Where(char.IsLetterOrDigit).ToArray();
        if (!string.IsNullOrWhiteSpace(strn) && SameNumber(number, strn))
        {
            return "STRN";
        }

        // Punctuation is ignored, so "12345-1234567-1" has 13 digits and counts as a CNIC.
        return digits.Length == 13 && digits.All(char.IsDigit) ? "CNIC" : "NTN";
    }

    /// <summary>
    /// The same number — punctuation and case aside — so one from a register and one typed
    /// by hand are matched.
    /// </summary>
    public static bool SameNumber(string a, string b) => Key(a) is { Length: > 0 } k && k == Key(b);

    /// <summary>
    /// A null number gives an empty key, and SameNumber never matches an empty key.
    /// </summary>
    private static string Key(string number) =>
        new((number ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// The numbers a check is run on, in the order the register gives them — a number is
    /// the same number written with or without its punctuation, so those written apart are
    /// kept once.
    /// </summary>
    public static IReadOnlyList<string> NumbersOf(params string[] numbers) =>
        [.. numbers.Where(n => !string.IsNullOrWhiteSpace(n) && Key(n).Length > 0)
            .Select(n => n.Trim())
            .DistinctBy(Key)];

    /// <summary>
    /// Looks every number up against FBR's sales tax Active Taxpayer List; the answer is
    /// active if any number is, in-active if all are, else unknown.
    /// </summary>
    public static async Task<SalesTaxAtlAnswer> CheckAsync(
        ISender sender, IReadOnlyList<string> numbers, DateTime date, CancellationToken cancellationToken, string? strn = null)
    {
        // ToList starts every lookup before the first await, so they run at once, and the results
        // still come back in the order the numbers were given.
        var results = numbers.Select(n => (number: n, call: AskAsync(sender, n, date, cancellationToken))).ToList();
        var byNumber = new List<SalesTaxAtlNumber>(results.Count);
        foreach (var number in results)
        {
            var answer = await number.call;
            // The STRN goes on each entry so Kind can label the number that matches it.
            byNumber.Add(answer with { Strn = strn });
        }

        // This throws if cancellation was asked for while the replies came in, even when every
        // lookup had already finished.
        cancellationToken.ThrowIfCancellationRequested();

        // Any active number makes the answer active. It is in-active only when every entry is
        // false, so an empty list or a single unknown makes it null.
        bool? active = byNumber.Any(n => n.Active == true) ? true
            : byNumber.Count > 0 && byNumber.All(n => n.Active == false) ? false
            : null;

        // The time of day is dropped, since Detail shows the date alone.
        return new SalesTaxAtlAnswer(active, byNumber, date.Date);
    }

    /// <summary>Looks one number up, reducing a failure to an entry rather than the whole list.</summary>
    private static async Task<SalesTaxAtlNumber> AskAsync(ISender sender, string number, DateTime date, CancellationToken cancellationToken)
    {
        try
        {
            var result = await sender.Send(new CheckActiveTaxpayerQuery(number, date), cancellationToken);
            if (result.IsFailure)
            {
                return new(number, null, result.Error);
            }

            var status = ActiveTaxpayerStatus.Parse(result.Value);
            return new(number, status, status is null ? $"FBR's reply couldn't be read: {result.Value}" : null!);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(number, null, ex.Message);
        }
    }
}
