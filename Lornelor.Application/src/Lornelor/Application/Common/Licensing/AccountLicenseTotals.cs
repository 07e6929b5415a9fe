namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// How many of the account's purchased slots are already attributed.
/// </summary>
public sealed record AccountLicenseTotals(
    bool HasKeys,
    int Businesses,
    int Users,
    bool Taken,
    bool CheckFailed,
    string? Notice);
