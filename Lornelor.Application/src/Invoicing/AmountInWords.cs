/*
 * Converts a decimal amount into English words. Rupees rounds the amount and splits it into whole
 * rupees and paise, spelling each with Number. Number takes off trillion-to-thousand groups in
 * turn and hands every group below 1,000 to UnderThousand.
 */
namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// Amount in words for a document total, e.g.
/// 1,234.50 → "One Thousand Two Hundred Thirty-Four and Paisa Fifty Only".
/// Paise, when present, are spelled out the same way.
/// Pure and deterministic — no culture, no rounding rules beyond .2 dp.
/// </summary>
public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    ];

    private static readonly string[] Tens =
        ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>
    /// Order matters: each step keeps n / div as the group and n % div as the remainder, so
    /// 1,234,567 reads One Million Two Hundred Thirty-Four Thousand Five Hundred Sixty-Seven.
    /// </summary>
    private static readonly (long Div, string Word)[] Scales =
    [
        (1_000_000_000_000, "Trillion"),
        (1_000_000_000, "Billion"),
        (1_000_000, "Million"),
        (1_000, "Thousand")
    ];

    public static string Rupees(decimal amount)
    {
        // The sign is dropped, so negative totals read like positive ones.
        amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var rupees = (long)decimal.Truncate(amount);
        // After rounding, the fraction has at most two places, so 1,234.50 gives 50 paise.
        var paise = (int)((amount - rupees) * 100);

        var words = Number(rupees);
        if (paise > 0) words += " and Paisa " + Number(paise);
        return words + " Only";
    }

    public static string Number(long n)
    {
        if (n == 0) return Ones[0];

        var parts = new List<string>();
        foreach (var (div, word) in Scales)
        {
            if (n >= div)
            {
                parts.Add(UnderThousand((int)(n / div)) + " " + word);
                n %= div;
            }
        }
        if (n > 0) parts.Add(UnderThousand((int)n));
        return string.Join(" ", parts);
    }

    private static string UnderThousand(int n)
    {
        var parts = new List<string>();
        if (n >= 100)
        {
            parts.Add(Ones[n / 100] + " Hundred");
            n %= 100;
        }
        if (n >= 20)
        {
            // For example, 45 becomes Forty-Five and 40 becomes Forty.
            parts.Add(n % 10 == 0 ? Tens[n / 10] : Tens[n / 10] + "-" + Ones[n % 10]);
        }
        else if (n > 0)
        {
            parts.Add(Ones[n]);
        }
        return string.Join(" ", parts);
    }
}
