/*
 * Records money paid out for a cash expense as a journal entry with a debit to the chosen expense
 * account and a credit to a cash or bank account, and returns the posting id. The command also
 * implements IPostsToBooks by exposing its payment date as PostingDate. The handler checks, in
 * order, the permission, the active company, a positive amount, and that the paying account is
 * among the company's eligible cash and bank accounts. It then checks that the expense account is
 * active, undeleted, not a heading and of type Expense. Only after every check passes does it
 * build the description and post.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Money paid out for a cash expense, with the expense account chosen. The
/// debit goes to the chosen expense account, so the cost shows under the
/// right line on the income statement instead of a general heading.
/// </summary>
public record RecordExpensePaymentCommand(
    DateTime PaymentDate,
    Guid PaidFromAccountId,
    Guid ExpenseAccountId,
    decimal Amount,
    string? Payee = null,
    string? Reference = null,
    string? Description = null) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>
    /// Gives IPostsToBooks the payment date as the command's posting date.
    /// </summary>
    public DateTime? PostingDate => PaymentDate;
}

public sealed class RecordExpensePaymentCommandHandler : IRequestHandler<RecordExpensePaymentCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public RecordExpensePaymentCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(RecordExpensePaymentCommand request, CancellationToken cancellationToken)
    {
        // Recording an expense needs the CanCreateJournalEntry permission.
        var denied = PermissionGuard.Deny(
            _currentUser, nameof(Domain.Permissions.CanCreateJournalEntry), "record an expense");
        if (denied is not null)
        {
            return Result.Failure<Guid>(denied);
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        }

        // Zero or negative is refused, since the debit and credit sides below already set the
        // direction of the amounts.
        if (request.Amount <= 0m)
        {
            return Result.Failure<Guid>("Enter an amount greater than zero.");
        }

        var eligible = await BankAccounts.GetEligibleAsync(_context, company.Id, cancellationToken);
        // Matching against the eligible list means an id for any account outside the company's
        // cash and bank accounts fails here.
        var paidFrom = eligible.FirstOrDefault(a => a.Id == request.PaidFromAccountId);
        if (paidFrom is null)
        {
            return Result.Failure<Guid>("Pick the cash or bank account the money is paid from.");
        }

        // The filter also requires the account to belong to the active company, so an id from
        // another company is treated as missing.
        var expense = await _context.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == request.ExpenseAccountId && a.CompanyId == company.Id && !a.IsDeleted && a.IsActive,
                cancellationToken);
        if (expense is null)
        {
            return Result.Failure<Guid>("Pick an expense account to post to.");
        }

        // A heading has no journal lines of its own, so it cannot take this debit directly.
        if (expense.IsGroup)
        {
            return Result.Failure<Guid>($"{expense.Code} {expense.Name} is a heading. Pick one of the accounts under it.");
        }

        if (expense.AccountType != AccountType.Expense)
        {
            return Result.Failure<Guid>("That account is not an expense account.");
        }

        var payee = string.IsNullOrWhiteSpace(request.Payee) ? null : request.Payee.Trim();
        // A blank description falls back to the expense account's name, or to an empty string when
        // that name is null.
        var core = string.IsNullOrWhiteSpace(request.Description) ? expense.Name ?? "" : request.Description.Trim();
        // With description blank, an expense named "Office Supplies" and a payee of " Stationer ",
        // the result is "Office Supplies — Stationer", with the payee trimmed.
        var description = payee is null ? core : $"{core} — {payee}";
        var reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim();
        // Prefers the user's id as a string and falls back to the username when there is no id.
        var createdBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Both lines use the same amount, so the entry balances, and .Date posts on the payment
        // day with any time part dropped.
        var postingId = await _accounting.PostJournalEntryAsync(
            company.Id,
            request.PaymentDate.Date,
            JournalEntryType.CashExpense,
            description,
            new[]
            {
                // DR the chosen expense account: the cost is recognised here.
                new JournalLineRequest(expense.Code, request.Amount, 0m, description),
                // CR the cash or bank account the money left through.
                new JournalLineRequest(paidFrom.Code, 0m, request.Amount, description),
            },
            DocumentReferenceType.CashExpense,
            createdBy: createdBy,
            reference: reference,
            cancellationToken: cancellationToken);

        return Result.Success(postingId);
    }
}
