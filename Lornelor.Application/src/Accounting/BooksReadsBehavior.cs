/*
 * A MediatR pipeline step that guards a fixed set of accounting read queries. For an authenticated
 * user without a custom role, it asks PermissionGuard.Deny about "CanViewAccounts". A non-null
 * result is turned into a failure response through ShopPlanBehavior.Failure and returned instead
 * of running the handler. In every other case the request passes on to the next handler.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

public sealed class BooksReadsBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    /// <summary>
    /// Requests are matched by the simple name of TRequest, without namespace, so any request type
    /// with one of these names is guarded.
    /// </summary>
    private static readonly IReadOnlySet<string> BooksReads = new HashSet<string>
    {
        "GetFinancialReportQuery", "GetBalanceSheetQuery", "GetProfitAndLossQuery",
        "GetTrialBalanceQuery", "GetGeneralLedgerQuery", "GetCashBookQuery",
        "GetJournalRegisterQuery", "GetJournalEntriesQuery", "GetYearEndPreviewQuery",
        "GetBudgetVsActualQuery"
    };

    private readonly ICurrentUserService _currentUser;
    public BooksReadsBehavior(ICurrentUserService currentUser) => _currentUser = currentUser;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Unauthenticated users and users with a custom role skip this check and go straight to
        // next().
        if (BooksReads.Contains(typeof(TRequest).Name) && _currentUser.IsAuthenticated &&
            !_currentUser.HasCustomRole)
        {
            var denied = PermissionGuard.Deny(_currentUser, "CanViewAccounts",
                "see the accounts");
            // If the failure object is not a TResponse, the request falls through to next()
            // unchanged.
            if (denied != null && Features.Company.ShopPlanBehavior<TRequest, TResponse>.Failure(denied) is TResponse failure)
                return failure;
        }
        return await next();
    }
}
