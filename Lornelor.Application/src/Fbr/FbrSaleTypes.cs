namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// The same sale-type words in every part of the app.
/// </summary>
public static class FbrSaleTypes
{
    public const string ThirdSchedule = "3rd Schedule Goods";

    /// <summary>
    /// The input is trimmed and compared ignoring case; null never matches.
    /// </summary>
    public static bool IsThirdSchedule(string? saleType) =>
        string.Equals(saleType?.Trim(), ThirdSchedule, StringComparison.OrdinalIgnoreCase);

    public static bool IsPetroleum(string? saleType) =>
        string.Equals(saleType?.Trim(), "Petroleum Products", StringComparison.OrdinalIgnoreCase);
}
