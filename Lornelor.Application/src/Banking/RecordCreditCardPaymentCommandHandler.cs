/*
 * Records the repayment of a credit card as a balanced two-line journal entry and returns the new
 * posting's id. Handle runs its checks in a fixed order: permission, active company, a positive
 * amount, the card account, then the paying account. Each check returns a failure before anything
 * is posted. The card must resolve through PostableAccounts as a usable Liability account. The
 * paying account must be in the company's eligible cash-and-bank list from BankAccounts.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Repaying a credit card: it is a liability, so paying it off is a debit
/// that reduces what is owed, with the bank or cash account credited.
/// </summary>
public sealed class RecordCreditCardPaymentCommandHandler : IRequestHandler<RecordCreditCardPaymentCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public RecordCreditCardPaymentCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(RecordCreditCardPaymentCommand request, CancellationToken cancellationToken)
    {
        // The permission is checked first, so a user without CanCreateJournalEntry is refused
        // before any database lookup.
        var denied = PermissionGuard.Deny(
            _currentUser, nameof(Domain.Permissions.CanCreateJournalEntry), "pay a credit card");
        if (denied is not null)
        {
            return Result.Failure<Guid>(denied);
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        }

        // Zero and negative amounts are rejected because the debit and credit columns below carry
        // the direction, so the amount itself must stay positive.
        if (request.Amount <= 0m)
        {
            return Result.Failure<Guid>("Enter an amount greater than zero.");
        }

        // ResolveAsync returns the account only when the error is null, so card is non-null from
        // here on.
        var (card, cardError) = await PostableAccounts.ResolveAsync(
            _context, company.Id, request.CardAccountId, AccountType.Liability, cancellationToken);
        if (cardError is not null)
        {
            return Result.Failure<Guid>(cardError);
        }

        // The id is matched against the eligible list instead of being loaded directly, so any id
        // outside the company's cash and bank accounts gets the failure below.
        var paidFrom = (await BankAccounts.GetEligibleAsync(_context, company.Id, cancellationToken))
            .FirstOrDefault(a => a.Id == request.PaidFromAccountId);
        if (paidFrom is null)
        {
            return Result.Failure<Guid>("Pick the cash or bank account the payment is made from.");
        }

        // A blank description falls back to the card's name: a card named "Corporate Card" gives
        // "Payment to Corporate Card".
        var description = string.IsNullOrWhiteSpace(request.Description)
            ? $"Payment to {card.Name}"
            : request.Description.Trim();
        var reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim();
        var createdBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Both lines carry the same amount, so the entry balances, and .Date drops any time of day
        // from the payment date.
        var postingId = await _accounting.PostJournalEntryAsync(
            company.Id,
            request.Date.Date,
            JournalEntryType.CreditCardPayment,
            description,
            new[]
            {
                // DR the liability: the amount owed goes down.
                new JournalLineRequest(card.Code, request.Amount, 0m, description),
                // CR cash/bank: the money leaves.
                new JournalLineRequest(paidFrom.Code, 0m, request.Amount, description),
            },
            DocumentReferenceType.CreditCardPayment,
            createdBy: createdBy,
            reference: reference,
            cancellationToken: cancellationToken);

        return Result.Success(postingId);
    }
}
