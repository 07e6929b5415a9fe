/*
 * Runs a set of checks over the current company's posted journal entries, and its issued invoices
 * and bills, within an optional date range, and returns every problem found as one sorted list.
 * Each check is its own database query built on two shared base queries: entries for checks on
 * whole entries, and lines filtered through their parent entry for checks on lines. Every check
 * appends rows to one list, which is sorted at the end by level, date and number. An entry that
 * fails several checks, or has several bad lines, appears once per failure.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// How sure the checker is that a line is wrong. Wrong breaks the books or puts the
/// numbers in the wrong place; Check is worth looking at but could be deliberate.
/// </summary>
public enum JournalProblemLevel { Wrong, Check }

/// <summary>
/// One reported problem. EntryId is null for invoice and bill rows, where Number holds the document
/// number instead. Amount depends on the check: the imbalance, a line's size, the document total,
/// or zero.
/// </summary>
public sealed record JournalProblemDto(
    JournalProblemLevel Level,
    string Problem,
    Guid? EntryId,
    string Number,
    DateTime Date,
    string Description,
    decimal Amount);

/// <summary>
/// Both bounds are optional and inclusive. Their time of day is dropped before they are compared.
/// </summary>
public sealed record GetJournalCheckQuery(DateTime? FromDate = null, DateTime? ToDate = null)
    : IRequest<Result<IReadOnlyList<JournalProblemDto>>>;

public sealed class GetJournalCheckQueryHandler
    : IRequestHandler<GetJournalCheckQuery, Result<IReadOnlyList<JournalProblemDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetJournalCheckQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
        => (_db, _clock) = (db, clock);

    public async Task<Result<IReadOnlyList<JournalProblemDto>>> Handle(
        GetJournalCheckQuery request, CancellationToken ct)
    {
        // Every query below filters on this company, including the invoice and bill queries.
        var companyId = _db.CompanyId;

        var fromDate = request.FromDate?.Date;
        var toDate = request.ToDate?.Date;
        // A missing bound falls back to a far-off fixed date, so the range filter can always be
        // applied without a null test.
        var f = fromDate ?? new DateTime(1900, 1, 1);
        var t = toDate ?? new DateTime(2100, 1, 1);
        // The future check uses a strict greater-than against this UTC date, so an entry dated
        // today is not reported.
        var today = _clock.UtcNow.Date;

        var found = new List<JournalProblemDto>();

        // Only posted entries are checked. A draft is still being typed, so a
        // blank amount on one is not something to report.
        var entries = _db.JournalEntries.Where(e => e.IsPosted && e.CompanyId == companyId);
        // Shared by the check for entries with no lines and the future-date check.
        var inRange = entries.Where(e => e.EntryDate >= f && e.EntryDate <= t);

        // Lines repeat the entry filters through their parent rather than joining inRange, so a
        // line matches exactly when its entry is in inRange.
        var lines = _db.JournalEntryLines.Where(
            line => line.JournalEntry.CompanyId == companyId
                 && line.JournalEntry.IsPosted
                 && line.JournalEntry.EntryDate >= f
                 && line.JournalEntry.EntryDate <= t);

        // The header fields are part of the group key only so they can be selected. Both sums and
        // the inequality run in the database, so only unbalanced entries are fetched.
        var unbalanced = await lines
            .GroupBy(line => new
            {
                line.JournalEntryId,
                line.JournalEntry.EntryNumber,
                line.JournalEntry.EntryDate,
                line.JournalEntry.Description
            })
            .Select(group => new
            {
                Id = group.Key.JournalEntryId,
                group.Key.EntryNumber,
                group.Key.EntryDate,
                group.Key.Description,
                Debit = group.Sum(line => line.DebitAmount),
                Credit = group.Sum(line => line.CreditAmount)
            })
            .Where(x => x.Debit != x.Credit)
            .ToListAsync(ct);

        foreach (var entry in unbalanced)
        {
            // For example, debits of 100 and credits of 90 give an Amount of 10.
            found.Add(new JournalProblemDto(
                JournalProblemLevel.Wrong,
                $"Debits {entry.Debit:N2} do not equal credits {entry.Credit:N2}",
                entry.Id,
                entry.EntryNumber,
                entry.EntryDate,
                entry.Description,
                Math.Abs(entry.Debit - entry.Credit)));
        }

        // An entry is in range exactly when its lines match the filters on lines, so this finds
        // posted entries with no lines at all.
        var empty = await inRange
            .Where(e => !lines.Any(line => line.JournalEntryId == e.Id))
            .Select(e => new { e.Id, e.EntryNumber, e.EntryDate, e.Description })
            .ToListAsync(ct);
        found.AddRange(empty.Select(e => new JournalProblemDto(
            JournalProblemLevel.Wrong, "No lines at all",
            e.Id, e.EntryNumber, e.EntryDate, e.Description, 0m)));

        // A line on an account that is both deleted and a group gets the removed-account message,
        // because Missing is tested first.
        var badAccounts = await lines
            .Where(line => line.Account.IsDeleted || line.Account.IsGroup)
            .Select(line => new
            {
                Id = line.JournalEntryId,
                line.JournalEntry.EntryNumber,
                line.JournalEntry.EntryDate,
                line.JournalEntry.Description,
                AccountCode = line.Account.Code,
                AccountName = line.Account.Name,
                line.DebitAmount,
                line.CreditAmount,
                Missing = line.Account.IsDeleted
            })
            .ToListAsync(ct);
        // Debit plus credit gives the line's size when one side is zero. A line with both sides
        // set is reported again by the next check.
        found.AddRange(badAccounts.Select(x => new JournalProblemDto(
            JournalProblemLevel.Wrong,
            x.Missing
                ? "Line on a removed account: " + x.AccountCode + " " + x.AccountName
                : "Line on a group, not an account: " + x.AccountCode + " " + x.AccountName,
            x.Id, x.EntryNumber, x.EntryDate, x.Description,
            x.DebitAmount + x.CreditAmount)));

        // This catches a negative amount on either side, or two positive sides. Two zero sides
        // pass.
        var badAmounts = await lines
            .Where(line => line.DebitAmount < 0m || line.CreditAmount < 0m
                        || (line.DebitAmount > 0m && line.CreditAmount > 0m))
            .Select(line => new
            {
                Id = line.JournalEntryId,
                line.JournalEntry.EntryNumber,
                line.JournalEntry.EntryDate,
                line.JournalEntry.Description,
                AccountCode = line.Account.Code,
                AccountName = line.Account.Name,
                line.DebitAmount,
                line.CreditAmount
            })
            .ToListAsync(ct);
        // A negative amount wins the message choice. A debit of 50 with a credit of -5 reads
        // "Negative amount" with an Amount of 5 + 50 = 55.
        found.AddRange(badAmounts.Select(x => new JournalProblemDto(
            JournalProblemLevel.Wrong,
            x.DebitAmount < 0m || x.CreditAmount < 0m
                ? "Negative amount on " + x.AccountCode + " " + x.AccountName
                : "Both debit and credit on " + x.AccountCode + " " + x.AccountName,
            x.Id, x.EntryNumber, x.EntryDate, x.Description,
            Math.Abs(x.DebitAmount) + Math.Abs(x.CreditAmount))));

        // Future dates are only Check level, since entries can be dated ahead on purpose.
        var future = await inRange
            .Where(e => e.EntryDate > today)
            .Select(e => new { e.Id, e.EntryNumber, e.EntryDate, e.Description })
            .ToListAsync(ct);
        found.AddRange(future.Select(e => new JournalProblemDto(
            JournalProblemLevel.Check, "Dated in the future",
            e.Id, e.EntryNumber, e.EntryDate, e.Description, 0m)));

        // Which accounts are control accounts. These are the accounts the sub-ledgers
        // must agree with, and they are always postable, so nothing else stops someone
        // typing a line straight onto one and unbalancing the books.
        var controls = new[] { SystemAccountCodes.TradeDebtors, SystemAccountCodes.TradeCreditors, SystemAccountCodes.StockInTrade };

        // The control codes are loaded into memory first, so Contains becomes a list of codes in
        // the query, and a code listed twice does no harm. Only entries typed by hand (manual entries and
        // journal vouchers) are checked.
        var typedOnControls = await lines
            .Where(line => (line.JournalEntry.EntryType == JournalEntryType.Manual || line.JournalEntry.EntryType == JournalEntryType.JournalVoucher)
                && controls.Contains(line.Account.Code))
            .Select(line => new
            {
                Id = line.JournalEntryId,
                line.JournalEntry.EntryNumber,
                line.JournalEntry.EntryDate,
                line.JournalEntry.Description,
                AccountCode = line.Account.Code,
                AccountName = line.Account.Name,
                line.DebitAmount,
                line.CreditAmount
            })
            .ToListAsync(ct);
        // Postings made by other entry types onto these accounts are not reported here.
        found.AddRange(typedOnControls.Select(x => new JournalProblemDto(
            JournalProblemLevel.Check,
            "Typed straight onto " + x.AccountName + ": no customer's, supplier's or item's balance shows it",
            x.Id, x.EntryNumber, x.EntryDate, x.Description,
            x.DebitAmount + x.CreditAmount)));

        // These values equal f and t, because taking the date before or after the fallback gives
        // the same result.
        var f1 = (request.FromDate ?? new DateTime(1900, 1, 1)).Date;
        var t1 = (request.ToDate ?? new DateTime(2100, 1, 1)).Date;

        // These are issued invoices with no linked journal entry. The customer name stands in for
        // the description, and the invoice total is the amount.
        found.AddRange((await _db.SalesInvoices
                .Where(i => i.CompanyId == companyId
                         && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled
                         && i.JournalEntryId == null
                         && i.InvoiceDate >= f1
                         && i.InvoiceDate <= t1)
                .Select(i => new { i.InvoiceNumber, i.InvoiceDate, i.CustomerName, i.TotalAmount })
                .ToListAsync(ct))
            .Select(i => new JournalProblemDto(
                JournalProblemLevel.Wrong, "Invoice with no entry in the books",
                null, i.InvoiceNumber, i.InvoiceDate, i.CustomerName, i.TotalAmount)));

        // No supplier name is selected, so the description is left empty.
        found.AddRange((await _db.PurchaseInvoices
                .Where(b => b.CompanyId == companyId
                         && b.Status != DocumentStatus.Draft && b.Status != DocumentStatus.Cancelled
                         && b.JournalEntryId == null
                         && b.InvoiceDate >= f1
                         && b.InvoiceDate <= t1)
                .Select(b => new { b.DocumentNumber, b.InvoiceDate, b.TotalAmount })
                .ToListAsync(ct))
            .Select(b => new JournalProblemDto(
                JournalProblemLevel.Wrong, "Bill with no entry in the books",
                null, b.DocumentNumber, b.InvoiceDate, "", b.TotalAmount)));

        // Level sorts by its enum order, so every Wrong row comes before every Check row. Within a
        // level, rows sort by date and then by number.
        IReadOnlyList<JournalProblemDto> ordered = found
            .OrderBy(p => p.Level)
            .ThenBy(p => p.Date)
            .ThenBy(p => p.Number)
            .ToList();

        // This always succeeds. An empty list means no check found anything.
        return Result<IReadOnlyList<JournalProblemDto>>.Success(ordered);
    }
}
