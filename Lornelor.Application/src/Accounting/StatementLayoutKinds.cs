namespace Lornelor.Application.Features.Accounting;

/// <summary>The statement kinds that have a stored layout.</summary>
public static class StatementLayoutKinds
{
    /// <summary>
    /// These values equal the matching FinancialReportKind member names.
    /// </summary>
    public const string BalanceSheet = "BalanceSheet";
    public const string ProfitAndLoss = "ProfitAndLoss";
}
