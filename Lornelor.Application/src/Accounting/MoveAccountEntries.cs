using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Products;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Moves the journal entry lines posted to one account within a date range over to
/// another account.
///
/// Accounts LORNELOR posts to by itself, and cash or bank accounts used on vouchers, are
/// refused. The two accounts must be the same class: moving between classes is what a
/// journal voucher is for.
/// </summary>
public sealed record MoveAccountEntriesCommand(
    Guid FromAccountId,
    Guid ToAccountId,
    DateTime From,
    DateTime To) : IRequest<Result<int>>, IPostsToBooks
{
    /// <summary>
    /// The range start is reported as the posting date.
    /// </summary>
    public DateTime? PostingDate => From;
}

/// <summary>One recorded move.</summary>
public sealed record AccountMoveDto(DateTime When, string By, string What);

/// <summary>The latest account moves, up to <c>Limit</c>.</summary>
public sealed record GetAccountMovesQuery(int Limit = 100)
    : IRequest<Result<IReadOnlyList<AccountMoveDto>>>;

/// <summary>Shared by the move and its preview.</summary>
public static class AccountMoves
{
    /// <summary>Opens the audit line recorded for a move.</summary>
    public const string AuditLine = "Moved ";

    /// <summary>
    /// The refusals shared by the move and its preview.
    ///
    /// It only reads and makes no change.
    /// </summary>
    public static async Task<(ChartOfAccount? From, ChartOfAccount? To, string? Problem)> CheckAsync(
        IApplicationDbContext db,
        ICurrentUserService user,
        Guid companyId,
        Guid fromId,
        Guid toId,
        DateTime from,
        DateTime to,
        CancellationToken ct)
    {
        // The role check comes first, so a user without rights learns nothing about the settings
        // or the accounts.
        if (!MasterApprovals.Approves(user.CurrentRole))
        {
            return (null, null, "Only an administrator or manager can change the account on entries.");
        }

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (!options.Features.BulkAccountChange)
        {
            return (null, null, "This is switched off in Company Settings › Accounts.");
        }

        // After the option, so switching it off stops this as well.
        if (from.Date > to.Date)
        {
            return (null, null, "The 'from' date is after the 'to' date.");
        }

        if (fromId == toId)
        {
            return (null, null, "Choose two different accounts.");
        }

        // Both accounts come from one query. A deleted account, or one from another company, is
        // left out here and is reported as not found.
        var pair = await db.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && (a.Id == fromId || a.Id == toId))
            .ToListAsync(ct);

        var source = pair.FirstOrDefault(a => a.Id == fromId);
        var target = pair.FirstOrDefault(a => a.Id == toId);

        if (source is null || target is null)
        {
            return (null, null, "Account not found.");
        }

        if (source.IsGroup || target.IsGroup)
        {
            return (null, null, "Choose accounts, not groups.");
        }

        // Only the target must be active and approved, so entries can still be moved out of an
        // account that is switched off or awaiting approval.
        if (!target.IsActive || target.AwaitingApproval)
        {
            return (null, null, $"{target.Name} can't take entries: it is switched off or waiting for approval.");
        }

        // Before the class check, so a system or cash/bank account is refused for that
        // reason rather than for its class.
        foreach (var account in pair)
        {
            // Both accounts are checked, so a protected account can be neither the source nor the
            // target.
            if (ChartRules.IsRequired(account.Code))
            {
                return (null, null,
                    $"{account.Code} {account.Name} is one LORNELOR posts to by itself, so its entries can't be moved in or out.");
            }

            // Any voucher that is not deleted and uses the account as its cash or bank account
            // refuses it, whichever side of the move it is on. This runs one query per account, so
            // at most two.
            if (await db.Vouchers.AsNoTracking().AnyAsync(v => v.CashBankAccountId == account.Id && !v.IsDeleted, ct))
            {
                return (null, null,
                    $"{account.Code} {account.Name} is a cash or bank account used on vouchers, so its entries can't be moved in or out.");
            }
        }

        if (ChartRules.ClassOf(source.AccountType) != ChartRules.ClassOf(target.AccountType))
        {
            return (null, null,
                "Both accounts must be in the same class (asset, liability, equity, income or expense). " +
                "Use a journal voucher to move between classes.");
        }

        return (source, target, null);
    }

    /// <summary>
    /// The lines in question: of this company, on this account, on an entry dated in
    /// range, neither line nor entry deleted, and not part of a batch still in progress.
    /// </summary>
    public static IQueryable<JournalEntryLine> Lines(
        IApplicationDbContext db, Guid companyId, Guid accountId, DateTime from, DateTime to)
    {
        // Both dates inclusive.
        var (first, last) = (from.Date, to.Date.AddDays(1));

        // For example, 1 to 31 March gives entries dated on or after 1 March 00:00 and before 1
        // April 00:00, so an entry timed late on 31 March still counts.
        return db.JournalEntryLines
            .Join(
                db.JournalEntries,
                l => l.JournalEntryId,
                e => e.Id,
                (l, e) => new { l, e })
            .Where(x => x.e.CompanyId == companyId
                        && !x.e.IsDeleted
                        && !x.l.IsDeleted
                        && x.l.AccountId == accountId
                        && x.e.EntryDate >= first
                        && x.e.EntryDate < last
                        && x.e.EntryType != JournalEntryType.BatchInProgress)
            .Select(x => x.l);
    }
}

public sealed class PreviewAccountMoveQueryHandler
    : IRequestHandler<PreviewAccountMoveQuery, Result<AccountMovePreview>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public PreviewAccountMoveQueryHandler(IApplicationDbContext db, ICurrentUserService user)
        => (_db, _user) = (db, user);

    public async Task<Result<AccountMovePreview>> Handle(PreviewAccountMoveQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<AccountMovePreview>();
        }

        var (_, _, problem) = await AccountMoves.CheckAsync(
            _db, _user, companyId, request.FromAccountId, request.ToAccountId, request.From, request.To, ct);
        if (problem is not null)
        {
            // A refusal comes back as a success with zero counts and the reason, so callers must
            // check the problem text rather than the result status.
            return Result.Success(new AccountMovePreview(0, 0m, 0m, problem));
        }

        var lines = await AccountMoves
            .Lines(_db, companyId, request.FromAccountId, request.From, request.To)
            .AsNoTracking()
            .Select(l => new { l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        // The totals are summed in memory. An empty range gives a count of 0 and totals of 0.
        return Result.Success(new AccountMovePreview(
            lines.Count,
            lines.Sum(l => l.DebitAmount),
            lines.Sum(l => l.CreditAmount),
            null));
    }
}
