using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// One salary payment to an employee, with its amounts, date and pay period.
/// </summary>
public record SalaryPaymentDto(
    Guid Id,
    string DocumentNumber,
    Guid EmployeeId,
    string EmployeeName,
    decimal GrossAmount,
    decimal Deductions,
    decimal NetAmount,
    DateTime PaymentDate,
    string PeriodLabel,
    decimal IncomeTax = 0m,
    decimal EobiEmployee = 0m,
    decimal Bonus = 0m);

/// <summary>
/// The outcome of paying a salary: the payment, its document number, the journal entry and the net amount.
/// </summary>
public record PaySalaryResult(
    Guid Id,
    string DocumentNumber,
    Guid JournalEntryId,
    decimal NetAmount);

/// <summary>Gates the payroll reads behind the company-management permission.</summary>
public sealed class PayrollReadsBehavior<TRequest, TResponse>(ICurrentUserService currentUser)
    : IPipelineBehavior<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    /// <summary>Names of the queries that read payroll data.</summary>
    private static readonly IReadOnlySet<string> PayrollReads = new HashSet<string>
    {
        nameof(GetEmployeeLoansQuery),
        nameof(GetEmployeeLoanLedgerQuery),
        nameof(GetFinalSettlementDraftQuery),
        nameof(GetFinalSettlementsQuery),
        nameof(GetGratuityBookQuery),
        nameof(GetGratuityLedgerQuery),
        nameof(GetLeaveBookQuery),
        nameof(GetLeaveLedgerQuery),
        nameof(GetPayItemsQuery),
        nameof(GetPayrollRunsQuery),
        nameof(GetPayrollRunQuery),
        nameof(WorkOutPayrollRunQuery),
        nameof(GetProvidentFundBookQuery),
        nameof(GetProvidentFundLedgerQuery),
        nameof(GetSalarySlipsQuery),
        nameof(GetSalaryWorkingQuery),
        nameof(GetRecentSalaryPaymentsQuery),
    };

    /// <inheritdoc/>
    public async Task<TResponse> Handle(
        TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // Matching is by simple type name, so any request type sharing one of these names is gated
        // too. Signed-out users skip this check entirely. nameof keeps the set in step when a
        // query is renamed.
        if (currentUser.IsAuthenticated && PayrollReads.Contains(typeof(TRequest).Name))
        {
            // Deny returns null when the user holds the permission, so permitted users carry on.
            var denied = PermissionGuard.Deny(currentUser, nameof(Permission.CanManageCompany), "see payroll");
            // A denial only short-circuits when Failure yields a TResponse; if it yields anything
            // else, the request still goes on to its handler.
            if (denied is not null && Company.ShopPlanBehavior<TRequest, TResponse>.Failure(denied) is TResponse failure)
                return failure;
        }

        // Reached by non-payroll requests, signed-out users and permitted users.
        return await next();
    }
}

/// <summary>
/// One employee's pay line as the payroll is entered: whether salary is included, the unpaid days
/// and the pay items.
/// </summary>
public sealed record PayrollLineInput(
    Guid EmployeeId,
    bool IncludesSalary,
    decimal UnpaidDays,
    IReadOnlyList<PayLine> Items);
