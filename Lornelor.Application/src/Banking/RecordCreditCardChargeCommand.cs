using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Records a purchase on a credit card — the expense is incurred now, but no cash
/// leaves the business; what it buys is a liability owed to the issuer.
///
/// <para>
/// Dr the expense account, Cr the card <b>liability</b> account. Because the
/// charge touches no cash account it never writes a <c>BankTransaction</c>: a
/// card charge is not a bank movement, and putting one in the cashbook would
/// overstate both cash and the reconciliation checklist.
/// </para>
/// </summary>
public record RecordCreditCardChargeCommand(
    DateTime Date,
    Guid CardAccountId,
    Guid ExpenseAccountId,
    decimal Amount,
    string? Payee = null,
    string? Reference = null,
    string? Description = null) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>The charge is dated, so its posting date is when it was made.</summary>
    public DateTime? PostingDate => Date;
}

/// <summary>
/// Posts a card charge only after permission, active company, amount and both account resolutions
/// pass; the first failure is returned and nothing is posted.
/// </summary>
public sealed class RecordCreditCardChargeCommandHandler : IRequestHandler<RecordCreditCardChargeCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public RecordCreditCardChargeCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(RecordCreditCardChargeCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before any database read, so a denied user triggers no lookups.
        if (PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry", "record a credit-card charge") is { } denial)
        {
            return Result.Failure<Guid>(denial);
        }

        // Resolved against the active company — a charge has no tenancy of its
        // own to verify; its tenancy is whichever company the two accounts
        // belong to, both of which `PostableAccounts.ResolveAsync` checks.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        }

        if (request.Amount <= 0)
        {
            return Result.Failure<Guid>("Enter an amount greater than zero.");
        }

        // The card must resolve as a Liability of the active company. It is checked before the
        // expense, so when both are wrong only the card error is reported.
        var (card, cardError) = await PostableAccounts.ResolveAsync(
            _context, company.Id, request.CardAccountId, AccountType.Liability, cancellationToken);
        if (cardError is not null)
        {
            return Result.Failure<Guid>(cardError);
        }

        // The expense side must resolve as an Expense account of the same company.
        var (expense, expenseError) = await PostableAccounts.ResolveAsync(
            _context, company.Id, request.ExpenseAccountId, AccountType.Expense, cancellationToken);
        if (expenseError is not null)
        {
            return Result.Failure<Guid>(expenseError);
        }

        // A whitespace-only payee becomes null, so the narration gets no dash suffix.
        var payee = string.IsNullOrWhiteSpace(request.Payee) ? null : request.Payee.Trim();

        // A blank description leans on the expense account's own name.
        var description = string.IsNullOrWhiteSpace(request.Description)
            ? expense!.Name
            : request.Description.Trim();
        // E.g. description "Printer paper" and payee "Stationer" give "Printer paper — Stationer";
        // with no payee the description stands alone.
        var narration = payee is null ? description : $"{description} — {payee}";

        var reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim();

        var createdBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The ! on expense and card relies on ResolveAsync returning an account whenever its error
        // is null. This is a plain Journal type, not a cash type, because no cash account is
        // touched.
        var entryId = await _accounting.PostJournalEntryAsync(
            companyId: company.Id,
            entryDate: request.Date.Date,
            type: JournalEntryType.Journal,
            narration: narration,
            lines:
            [
                // Dr the expense, Cr the card liability.
                new JournalLineRequest(expense!.Code, request.Amount, 0m, narration, null),
                new JournalLineRequest(card!.Code, 0m, request.Amount, narration, null),
            ],
            sourceType: DocumentReferenceType.CreditCardCharge,
            sourceId: null,
            reference: reference,
            createdBy: createdBy,
            ct: cancellationToken);

        return Result.Success(entryId);
    }
}
