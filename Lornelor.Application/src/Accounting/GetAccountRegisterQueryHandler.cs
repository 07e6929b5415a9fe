/*
 * Builds the register of one posting account for the current company: an opening balance from all
 * movement dated before From, then each journal line in the window with its running balance. The
 * tenant and account are resolved first, and the account's normal side fixes how every debit and
 * credit pair is folded, both for the opening sum and for each line. Document details for the
 * lines are fetched in one batch after the entries are read.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed class GetAccountRegisterQueryHandler : IRequestHandler<GetAccountRegisterQuery, Result<AccountRegisterDto>>
{
    private readonly IApplicationDbContext _context;

    public GetAccountRegisterQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<AccountRegisterDto>> Handle(GetAccountRegisterQuery request, CancellationToken cancellationToken)
    {
        // Without a company in scope nothing is queried, and the tenant failure is returned
        // instead.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<AccountRegisterDto>();

        // The company and deletion filters mean an account of another company, or a deleted one,
        // gets the same "not found" as an unknown id.
        var account = await _context.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == request.AccountId && a.CompanyId == companyId && !a.IsDeleted, cancellationToken);
        if (account is null)
            return Result.Failure<AccountRegisterDto>("Account not found.");

        // Only a posting account carries transactions — a heading is a rollup, so its register would be empty.
        if (account.IsGroup)
            return Result.Failure<AccountRegisterDto>($"{account.Code} {account.Name} is a heading. Pick one of the accounts under it.");

        // The sign a debit adds with.
        var debitNormal = account.AccountType is AccountType.Asset or AccountType.CostOfGoodsSold or AccountType.Expense or AccountType.OtherExpense;
        // For example, debit 100 and credit 30 add 70 on an expense account and subtract 70 on a
        // liability or income account.
        decimal Step(decimal debit, decimal credit) => debitNormal ? debit - credit : credit - debit;

        var from = request.From?.Date;
        // Both bounds are cut to midnight; with no To, every date up to the maximum is included.
        var toDate = request.To?.Date ?? DateTime.MaxValue.Date;

        // Movement before the window — the opening balance the running figures start from.
        var running = 0m;
        if (from is { } before)
        {
            // Only the two amounts are loaded, and they are summed in memory through Step so the
            // opening follows the same sign rule as the lines.
            var earlier = await _context.JournalEntryLines.AsNoTracking()
                .Join(_context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, j => j.Id, (l, j) => new { l, j })
                .Where(x => x.j.CompanyId == companyId && !x.l.IsDeleted && !x.j.IsDeleted
                    && x.l.AccountId == account.Id && x.j.EntryDate < before)
                .Select(x => new { x.l.DebitAmount, x.l.CreditAmount })
                .ToListAsync(cancellationToken);

            running = earlier.Sum(x => Step(x.DebitAmount, x.CreditAmount));
        }

        // A register opened with no From runs from the beginning of the account's history.
        var rangeStart = from ?? DateTime.MinValue.Date;

        // Ordering by date and then entry number gives the running balance a fixed order when
        // several entries share a day.
        var entries = await _context.JournalEntryLines.AsNoTracking()
            .Join(_context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, j => j.Id, (l, j) => new { l, j })
            .Where(x => x.j.CompanyId == companyId && !x.l.IsDeleted && !x.j.IsDeleted
                && x.l.AccountId == account.Id && x.j.EntryDate >= rangeStart && x.j.EntryDate <= toDate)
            .OrderBy(x => x.j.EntryDate)
            .ThenBy(x => x.j.EntryNumber)
            .Select(x => new
            {
                x.j.EntryDate,
                x.j.ReferenceId,
                EntryNumber = x.j.ReferenceNumber ?? x.j.EntryNumber,
                LineDescription = x.l.Description,
                EntryDescription = x.j.Description,
                x.l.DebitAmount,
                x.l.CreditAmount
            })
            .ToListAsync(cancellationToken);

        // A line that refers to a document is described through that document.
        var documents = await LedgerDocuments.ByIdAsync(_context, companyId, entries.Select(x => x.ReferenceId), cancellationToken);
        // The display names are loaded once for the whole register, not per line.
        var names = await LedgerDocuments.ShowNamesAsync(_context, companyId, cancellationToken);

        // The opening is saved before the loop adds each line's movement to running.
        var opening = running;
        var lines = new List<AccountRegisterLineDto>(entries.Count);
        foreach (var entry in entries)
        {
            running += Step(entry.DebitAmount, entry.CreditAmount);
            // A blank line description falls back to the entry's own description.
            var description = string.IsNullOrWhiteSpace(entry.LineDescription) ? entry.EntryDescription : entry.LineDescription;
            // A line with no reference, or whose reference isn't among the loaded documents, is
            // described without a document.
            var document = entry.ReferenceId is { } referenceId ? documents.GetValueOrDefault(referenceId) : null;
            lines.Add(new AccountRegisterLineDto(
                entry.EntryDate,
                entry.EntryNumber,
                LedgerDocuments.Describe(description, document, names),
                entry.DebitAmount,
                entry.CreditAmount,
                running));
        }

        // Closing is the balance after the last line, so a window with no lines closes at the
        // opening figure.
        return Result.Success(new AccountRegisterDto(account.Id, account.Code, account.Name, opening, running, lines));
    }
}
