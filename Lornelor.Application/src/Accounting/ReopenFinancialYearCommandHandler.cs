using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Reopens one year: reverses the closing entry, unlocks the books, and reverses the stock the year
/// end entry posted. Only the most recent closed year can be reopened. Live transactions of that
/// year are not undone.
/// </summary>
public sealed class ReopenFinancialYearCommandHandler(
    IApplicationDbContext context, IAccountingService accounting, ICurrentUserService currentUser,
    IDateTimeProvider dateTime, IAuditService audit)
    : IRequestHandler<ReopenFinancialYearCommand, Result<string>>
{
    public async Task<Result<string>> Handle(ReopenFinancialYearCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(currentUser, "CanCloseFinancialYear", "reopen a financial year") is { } denied)
            return Result.Failure<string>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<string>();

        var closing = await context.FinancialYearClosings.FirstOrDefaultAsync(
            c => c.Id == request.ClosingId && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        // A closing that has already been reopened is treated as not closed, so it cannot be
        // reopened twice.
        if (closing is null || closing.IsReopened)
            return Result.Failure<string>("That year is not closed.");

        var lockedUntil = await BooksLock.LockedUntilAsync(context, companyId, cancellationToken);
        // The lock date must equal this year's end; any later lock means a later year is still
        // closed.
        if (lockedUntil != closing.YearEnd)
            return Result.Failure<string>($"Reopen the later year (ending {lockedUntil:dd MMM yyyy}) first.");

        // Who is undoing it, however they got here. Falling back to the username keeps automated
        // paths from claiming no operator, the same as the close.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        closing.Reopen(dateTime.LocalNow, userId);

        string? reversalNumber = null;
        if (closing.JournalEntryId is { } journalId)
        {
            // The close was a single entry, so undoing it is a single reversing entry.
            var closeEntry = await context.JournalEntries.AsNoTracking().FirstOrDefaultAsync(
                e => e.Id == journalId && e.CompanyId == companyId && !e.IsDeleted, cancellationToken);

            if (closeEntry is not null)
            {
                var closeLines = await context.JournalEntryLines.AsNoTracking()
                    .Where(l => l.JournalEntryId == journalId && !l.IsDeleted)
                    .ToListAsync(cancellationToken);

                if (closeLines.Count > 0)
                {
                    // Each line's debit and credit are swapped, so the reversal exactly cancels
                    // the close.
                    var reversalId = await accounting.PostJournalEntryAsync(
                        companyId,
                        entryDate: closeEntry.EntryDate.Date,
                        entryType: JournalEntryType.YearEnd,
                        description: $"Reversal of year close {closing.YearEnd:dd MMM yyyy} (entry {closeEntry.EntryNumber}): the close was undone",
                        lines: closeLines.Select(l => new JournalLineRequest(l.AccountCode, l.CreditAmount, l.DebitAmount, "Year close undone")).ToList(),
                        referenceNumber: $"FY {closing.YearEnd:yyyy-MM-dd}",
                        postedByUserId: userId,
                        cancellationToken: cancellationToken);

                    // Read back only for the audit text; it stays null when there was no closing
                    // entry or it had no lines.
                    reversalNumber = await context.JournalEntries.AsNoTracking()
                        .Where(e => e.Id == reversalId).Select(e => e.EntryNumber).FirstOrDefaultAsync(cancellationToken);
                }
            }
        }

        // Back out the exact stock the year end entry posted, so the original year can be closed
        // again and the stock figure stays right while the year is open.
        var stockReference = YearEndMath.StockReference(closing.YearEnd);
        // Sums every entry carrying the stock reference, including reversals posted earlier under
        // the same reference, so only what is still outstanding gets backed out. For example, a
        // year-end debit of 500 on a stock account nets to 500 and is reversed with a credit of
        // 500; after that reversal the account nets to 0 and is skipped.
        var stockLines = await context.JournalEntryLines.AsNoTracking()
            .Join(context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted && x.e.ReferenceNumber == stockReference)
            .GroupBy(x => x.l.AccountCode).Select(g => new { Code = g.Key, Net = g.Sum(x => x.l.DebitAmount - x.l.CreditAmount) })
            .ToListAsync(cancellationToken);

        // A credit balance (negative net) is reversed with a debit and a debit balance with a
        // credit.
        var reversing = stockLines.Where(p => p.Net != 0m)
            .Select(p => new JournalLineRequest(p.Code, p.Net < 0 ? -p.Net : 0m, p.Net > 0 ? p.Net : 0m, "Year reopened")).ToList();

        if (reversing.Count > 0)
            await accounting.PostJournalEntryAsync(
                companyId,
                entryDate: closing.YearEnd,
                entryType: JournalEntryType.Accrual,
                description: $"Reversal of the closing stock posted at year end {closing.YearEnd:dd MMM yyyy} (year reopened)",
                lines: reversing,
                postedByUserId: userId,
                referenceNumber: stockReference,
                cancellationToken: cancellationToken);

        await context.SaveChangesAsync(userId, cancellationToken);

        await audit.LogAsync("Accounting", nameof(FinancialYearClosing), closing.Id, AuditAction.Updated,
            $"Undid the close of the financial year ending {closing.YearEnd:dd MMM yyyy}; " +
            $"{(reversalNumber is null ? "there was no closing entry" : $"its closing entry was reversed by {reversalNumber}")} " +
            "and the books unlocked.",
            ct: cancellationToken);

        return Result.Success($"{closing.YearEnd:dd MMM yyyy}");
    }
}
