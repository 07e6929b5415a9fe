using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Records a bank deposit as one balanced journal entry — Dr the destination
/// cash/bank account, Cr the source account.
///
/// <para>
/// Posting through <see cref="IAccountingService.PostJournalEntryAsync"/> rather
/// than writing a <c>BankTransaction</c> keeps the cashbook and the general
/// ledger in step — there is no second cash figure that can drift out of sync
/// with the books, which is the whole point of double-entry.
/// </para>
/// </summary>
public record RecordBankDepositCommand(
    DateTime DepositDate,
    Guid FromAccountId,
    Guid ToBankAccountId,
    decimal Amount,
    string? Reference = null,
    string? Description = null) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>A deposit is dated, so its posting date is its deposit date.</summary>
    public DateTime? PostingDate => DepositDate;
}

/// <summary>
/// Posts a deposit only after permission, active company, amount, distinct accounts and eligibility
/// all pass; the first failing check's message is returned and nothing is posted.
/// </summary>
public sealed class RecordBankDepositCommandHandler : IRequestHandler<RecordBankDepositCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public RecordBankDepositCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(RecordBankDepositCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before any database read, so a denied user triggers no company or
        // account lookup.
        if (PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry", "record a deposit") is { } denial)
        {
            return Result.Failure<Guid>(denial);
        }

        // Resolved against the active company — the same account picture the
        // screen offered. A deposit has no tenancy of its own to verify; its
        // tenancy is the company the two accounts belong to.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        }

        // Zero and negative amounts are rejected; a negative one would reverse which account is
        // debited.
        if (request.Amount <= 0)
        {
            return Result.Failure<Guid>("Enter a deposit amount greater than zero.");
        }

        // One account on both sides would post a cancelling pair, e.g. Dr 100 and Cr 100 to the
        // same account, changing no balance.
        if (request.FromAccountId == request.ToBankAccountId)
        {
            return Result.Failure<Guid>("The source and destination accounts must be different.");
        }

        // Only accounts the screen actually offered post: the same picture, so a
        // request forged around it cannot reach an account the screen would not.
        var eligible = await BankAccounts.GetEligibleAsync(_context, company.Id, cancellationToken);
        var source = eligible.FirstOrDefault(a => a.Id == request.FromAccountId);
        var destination = eligible.FirstOrDefault(a => a.Id == request.ToBankAccountId);

        // An id missing from the eligible list comes back null above and fails here.
        if (source is null || destination is null)
        {
            return Result.Failure<Guid>("Pick a cash or bank account for both sides of the deposit.");
        }

        // A blank or whitespace-only description falls back to the destination, e.g. code 1010,
        // name Main gives "Deposit to 1010 Main".
        var description = string.IsNullOrWhiteSpace(request.Description)
            ? $"Deposit to {destination.Code} {destination.Name}"
            : request.Description.Trim();

        var reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim();

        // The user id wins; the username is used only when no id is available.
        var createdBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The time of day is dropped, so the entry carries only the calendar date. Both lines use
        // the same amount, so the entry balances by construction.
        var entryId = await _accounting.PostJournalEntryAsync(
            companyId: company.Id,
            entryDate: request.DepositDate.Date,
            type: JournalEntryType.CashReceipt,
            narration: description,
            lines:
            [
                // Dr the destination, Cr the source.
                new JournalLineRequest(destination.Code, request.Amount, 0m, description, null),
                new JournalLineRequest(source.Code, 0m, request.Amount, description, null),
            ],
            sourceType: DocumentReferenceType.BankDeposit,
            sourceId: null,
            reference: reference,
            createdBy: createdBy,
            ct: cancellationToken);

        return Result.Success(entryId);
    }
}
