/*
 * Sets one ordinary account's opening balance. The handler checks permission, company, amounts,
 * whether the account may take one, and the books lock, in that order, returning the first failure
 * before anything is written. It then reads the account's current opening net and posts only the
 * difference as a balanced two-line opening-balance entry against 3101005, followed by an audit
 * record. The result is the wanted net, with a debit positive and a credit negative.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Sets what an ordinary account stands at going into the ledger — the balance it
/// carried before the books were opened, with the <c>3101005</c> Opening Balance
/// Equity account as the other side.
///
/// <para>Entering it again replaces it rather than adding to it: only the difference
/// between what the account already opened with and the new figure is posted.</para>
/// </summary>
public record SetOpeningBalanceCommand(
    Guid AccountId, DateTime AsOf, decimal Debit, decimal Credit) : IRequest<Result<decimal>>, IAffectsDashboardStats;

public sealed class SetOpeningBalanceCommandHandler : IRequestHandler<SetOpeningBalanceCommand, Result<decimal>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public SetOpeningBalanceCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IAuditService audit)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result<decimal>> Handle(
        SetOpeningBalanceCommand request, CancellationToken cancellationToken)
    {
        // Refuses before any database read when the user lacks journal-entry editing rights.
        var deny = PermissionGuard.Deny(_currentUser, nameof(ICurrentUserService.CanEditJournalEntry), "set opening balances");
        if (deny is not null)
            return Result.Failure<decimal>(deny);

        // Both a company id in scope and an active company are needed; missing either gives the
        // missing-company failure.
        if (!TenantScope.TryGetCompanyId(out var companyId)
            || await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken) is null)
            return TenantScope.MissingCompany<decimal>();

        // Rounds to two places before validating, with decimal.Round's default to-even midpoint
        // rule, so 0.005 becomes 0.00 and 0.015 becomes 0.02.
        var debit  = decimal.Round(request.Debit, 2);
        var credit = decimal.Round(request.Credit, 2);
        if (debit < 0 || credit < 0)
            return Result.Failure<decimal>("Amounts can't be negative.");
        // Zero on both sides is allowed: the wanted net is 0, which clears an existing opening
        // balance.
        if (debit > 0 && credit > 0)
            return Result.Failure<decimal>("Enter the opening balance as a debit or a credit, not both.");

        // Scoped to the current company and to undeleted rows, so an id from another company reads
        // as not found.
        var account = await _context.ChartOfAccounts
            .AsNoTracking()
            .FirstOrDefaultAsync(
                a => a.Id == request.AccountId && a.CompanyId == companyId && !a.IsDeleted,
                cancellationToken);
        if (account is null) return Result.Failure<decimal>("Account not found.");
        if (account.IsGroup)
            return Result.Failure<decimal>($"{account.Code} {account.Name} is a group. Enter opening balances on the accounts under it.");

        // The 1103/2101 and 1104 balances have pages of their own that file these
        // lines against a customer or a product. Refusing here keeps the two from
        // drifting apart — see ChartRules.AllowsOpeningBalance.
        if (!ChartRules.AllowsOpeningBalance(account.Code))
        {
            // Three codes get a pointer to the screen that takes them; any other refused code gets
            // a generic message.
            var pointer = account.Code switch
            {
                "1103001" => "Enter what customers owed as each customer's opening balance on the Customers screen.",
                "2101001" => "Enter what you owed suppliers as each supplier's opening balance on the Suppliers screen.",
                "1104001" => "Enter stock on hand on the Opening Stock screen.",
                _         => $"{account.Code} {account.Name} can't take an opening balance."
            };
            return Result.Failure<decimal>(pointer);
        }

        // A non-null result is the refusal message for the AsOf date.
        var dateLock = await BooksLock.CheckAsync(_context, companyId, request.AsOf, cancellationToken);
        if (dateLock is not null)
            return Result.Failure<decimal>(dateLock);

        // Falls back to the username when there is no user id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Called before posting, which names account 3101005 by code.
        await _accounting.EnsureDefaultAccountsAsync(companyId, userId, cancellationToken);

        // What it stands at now — a debit is the positive side, a credit the negative.
        var existing = await OpeningBalances.ForAccountsAsync(_context, companyId, cancellationToken, account.Id);
        // An account with no opening balance yet reads as 0.
        var current  = existing.GetValueOrDefault(account.Id);

        var wanted = debit - credit;
        // Example: current 500 Dr is 500, new 200 Cr is -200, so the change is -700, posted as
        // 3101005 Dr 700 and the account Cr 700.
        var change = wanted - current;
        // An unchanged figure returns success without posting or auditing.
        if (change == 0)
            return Result.Success(wanted);

        // Both branches put the same positive amount on each side, so the entry always balances;
        // -change is positive in the first branch.
        var lines = change < 0
            ? new List<JournalLineRequest>
            {
                new("3101005", -change, 0, $"Opening balance of {account.Code} {account.Name}"),
                new(account.Code, 0, -change, "Opening balance")
            }
            : new List<JournalLineRequest>
            {
                new(account.Code, change, 0, "Opening balance"),
                new("3101005", 0, change, $"Opening balance of {account.Code} {account.Name}")
            };

        // The description says whether this is the first opening figure or a change, giving old
        // and new sides.
        var description = current == 0
            ? $"Opening balance — {account.Code} {account.Name}"
            : $"Opening balance changed — {account.Code} {account.Name} (was {Side(current)}, now {Side(wanted)})";

        // Dated to the day of AsOf, time dropped; referenceId ties the entry to the account.
        await _accounting.PostJournalEntryAsync(
            companyId, request.AsOf.Date,
            JournalEntryType.OpeningBalance,
            description, lines,
            referenceType: null, referenceId: account.Id, referenceNumber: account.Code,
            userId: userId, cancellationToken: cancellationToken);

        // Records the old and new nets, with the date the new one applies from.
        await _audit.LogAsync(
            module: "Accounting", entityType: "ChartOfAccount", entityId: account.Id,
            action: AuditAction.Updated,
            description: $"Opening balance of {account.Code} {account.Name} set to {Side(wanted)}.",
            oldValues: new { Balance = current },
            newValues: new { Balance = wanted, request.AsOf },
            cancellationToken: cancellationToken);

        return Result.Success(wanted);
    }

    /// <summary>
    /// Example: 1234.5 gives "1,234.50 Dr" under a culture using comma grouping, and -200 gives
    /// "200.00 Cr".
    /// </summary>
    private static string Side(decimal net) =>
        net == 0 ? "nil" : net > 0 ? $"{net:N2} Dr" : $"{-net:N2} Cr";
}
