using Lornelor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>
/// With no role limits (null), nothing is refused, costs stay visible and parties are not narrowed.
/// </summary>
public static class ReportGate
{
    /// <summary>
    /// The message CompanyBooksBehavior returns when it refuses a request.
    /// </summary>
    public const string CompanyBooksRefused =
        "This shows every customer's and supplier's amounts, so your role can't open it.";

    /// <summary>The refusal for this report if its limit is exceeded, else NULL.</summary>
    public static string? Refuses(string key, string title) => RoleLimitsAccessor.Limits?.Refuses(key, title);

    /// <summary>Whether purchase/wholesale prices are hidden from this report's rows.</summary>
    public static bool HidesCosts => RoleLimitsAccessor.Limits?.HideCosts ?? false;

    /// <summary>Whether this user's books are narrowed to the parties they're entitled to.</summary>
    public static bool LimitsParties => RoleLimitsAccessor.Limits?.LimitsParties ?? false;

    /// <summary>
    /// The one rule for "From" dates, behind both the screen and the printouts: named periods
    /// resolve to real dates, and a limited role never reaches back past this year's start.
    /// </summary>
    public static async Task<DateTime?> FromAsync(
        IApplicationDbContext db, Guid companyId, DateTime? from, CancellationToken ct)
    {
        var limits = RoleLimitsAccessor.Limits;
        // For an unlimited role the requested date is returned as is, and no financial year is
        // looked up.
        if (limits is null || limits.Period == ReportPeriodLimit.All) return from;
        var today = DateTime.Today;
        var yearStart = await db.FinancialYears.AsNoTracking()
            .Where(y => y.CompanyId == companyId && y.StartDate <= today && y.EndDate >= today)
            .Select(y => (DateTime?)y.StartDate)
            .FirstOrDefaultAsync(ct);
        // With no financial year covering today, the year is taken to start in month 7.
        return limits.ClampFrom(from, today, yearStart?.Month ?? 7);
    }

    /// <summary>
    /// The company's own books, by the name of the request that opens each. A user whose books
    /// are limited can't open these; the rest of the bookkeeping is untouched.
    /// </summary>
    public static readonly IReadOnlySet<string> CompanyBookRequests = new HashSet<string>
    {
        // The chart of accounts and its reports, and the cash book are the company's own books.
        // General ledger, account register, journal and entry screen are the same books line by line.
        "GetChartTreeQuery", "GetBalanceSheetQuery", "GetProfitAndLossQuery",
        "GetTrialBalanceQuery", "GetCashBookQuery",
        "GetGeneralLedgerQuery", "GetAccountRegisterQuery",
        "GetJournalEntriesQuery", "GetEntryScreenQuery", "GetRecentCashbookEntriesQuery",
        // Reconciliation reads the bank account's books.
        "GetBankReconciliationsQuery", "GetReconciliationWorksheetQuery",
        // Budget is the company's own figures read back against its books.
        "GetBudgetVsActualQuery", "GetSection8BQuery",
    };
}

/// <summary>
/// Refuses the pages themselves, for a user whose books are limited — also straight to their URLs,
/// so nothing gets in by changing the address — before the handler runs.
/// </summary>
public sealed class CompanyBooksBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // Requests match by their simple type name, so the names in CompanyBookRequests must equal
        // the query class names. A refusal is returned only when ShopPlanBehavior's failure is a
        // TResponse. Otherwise the request goes on to its handler.
        if (ReportGate.LimitsParties
            && ReportGate.CompanyBookRequests.Contains(typeof(TRequest).Name)
            && Lornelor.Application.Features.Company.ShopPlanBehavior<TRequest, TResponse>
            .Failure(ReportGate.CompanyBooksRefused) is TResponse refused)
            return refused;
        return await next();
    }
}
