using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Banking;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Gives an employee an advance or a loan, and records money coming back against one. The entry
/// is <see cref="EmployeeLoanEntry.Out"/> to hand the money over (posted against the staff loan
/// account), <see cref="EmployeeLoanEntry.Recovery"/> when it is taken off the pay packet, and
/// <see cref="EmployeeLoanEntry.In"/> when it is paid back into a cash or bank account.
/// </summary>
/// <param name="EmployeeId">The person the money is for.</param>
/// <param name="Kind">Advance (cleared against the next pay) or loan (spread by an instalment).</param>
/// <param name="Entry">Handed over, or taken back.</param>
/// <param name="Date">When it changed hands.</param>
/// <param name="Amount">How much — the full amount of a give-out, how much is paid back on a recovery.</param>
/// <param name="MonthlyInstalment">How much of the loan to take off each pay; zero leaves it to the next payroll entry. Ignored on a repayment paid in.</param>
/// <param name="AccountId">The cash or bank account the money came out of, or went in to. Not used for a repayment taken off the pay packet.</param>
/// <param name="Notes">What it is for.</param>
public sealed partial record RecordEmployeeLoanCommand(
    Guid EmployeeId, EmployeeLoanKind Kind, EmployeeLoanEntry Entry, DateTime Date, decimal Amount,
    decimal MonthlyInstalment, Guid? AccountId, string? Notes) : IRequest<Result<Guid>>;

/// <summary>Posts the entry, and the journal that moves the staff loan account alongside the cash account.</summary>
public sealed class RecordEmployeeLoanCommandHandler : IRequestHandler<RecordEmployeeLoanCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    /// <summary>Handler.</summary>
    public RecordEmployeeLoanCommandHandler(
        IApplicationDbContext db,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    /// <inheritdoc />
    public async Task<Result<Guid>> Handle(RecordEmployeeLoanCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "give advances and loans");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        // Zero is rejected as well as negative amounts.
        if (request.Amount <= 0) return Result.Failure<Guid>("Enter the amount.");
        if (request.MonthlyInstalment < 0) return Result.Failure<Guid>("The monthly instalment can't be below zero.");

        // Deleted employees and those of other companies are treated as not found.
        var employee = await _db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EmployeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee is null) return Result.Failure<Guid>("Employee not found.");

        var what = request.Kind == EmployeeLoanKind.Loan ? "loan" : "advance";

        // A repayment can't be more than is owed right now.
        if (request.Entry == EmployeeLoanEntry.In)
        {
            // With no book row the balance counts as zero, so every repayment is refused.
            var balance = (await EmployeeLoanBook.LoadAsync(_db, companyId, [employee.Id], ct)).FirstOrDefault();
            var owed = request.Kind == EmployeeLoanKind.Loan
                ? balance?.LoanBalance ?? 0m
                : balance?.AdvanceBalance ?? 0m;
            // Paying back exactly what is owed is allowed and brings the balance to zero.
            if (request.Amount > owed)
                return Result.Failure<Guid>(
                    $"{employee.Name} owes {owed:N0} of the {what}; no more than that can be paid back.");
        }

        string? cashCode = null;
        // A recovery taken off the pay, or a balance from before LORNELOR, moves no cash, so it
        // needs no account and posts no journal here.
        if (request.Entry is not (EmployeeLoanEntry.Recovery or EmployeeLoanEntry.BalanceBroughtForward))
        {
            // An id that is not among the company's eligible accounts is treated the same as no
            // account picked.
            var account = request.AccountId is { } accountId
                ? (await BankAccounts.GetEligibleAsync(_db, companyId, ct)).FirstOrDefault(a => a.Id == accountId)
                : null;
            if (account is null)
                return Result.Failure<Guid>(request.Entry == EmployeeLoanEntry.Out
                    ? $"Pick the cash or bank account the {what} is paid from."
                    : "Pick the cash or bank account the money was paid into.");

            // Only the hand-over takes money out of the account.
            if (request.Entry == EmployeeLoanEntry.Out &&
                await CashGuard.CheckAsync(_db, companyId, request.Date,
                        [(account.Code, request.Amount)], ct) is { } overdrawn)
                return Result.Failure<Guid>(overdrawn);

            cashCode = account.Code;
        }

        // Falls back to the username when no user id is available.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The count deliberately ignores query filters, so cancelled (deleted) entries still use
        // up a number and no document number is handed out twice. The serial is shared by loans
        // and advances across all months. For example, with 7 earlier records the next is
        // LN-yyyyMM-0008 or ADV-yyyyMM-0008.
        var serial = await _db.EmployeeLoans.IgnoreQueryFilters()
            .CountAsync(l => l.CompanyId == companyId, ct);
        var kindWord = request.Kind == EmployeeLoanKind.Loan ? "LN" : "ADV";

        // A repayment paid in carries no instalment; an advance with none given is cleared in
        // full from the next pay.
        var instalment = request.Entry == EmployeeLoanEntry.In
            ? 0m
            : request.MonthlyInstalment > 0 ? request.MonthlyInstalment :
              request.Kind == EmployeeLoanKind.Advance ? request.Amount : 0m;

        var entry = new EmployeeLoan(
            companyId, $"{kindWord}-{request.Date:yyyyMM}-{serial + 1:D4}",
            employee.Id, employee.Name, request.Kind, request.Entry, request.Date, request.Amount,
            instalment, request.Entry == EmployeeLoanEntry.Recovery ? null : request.AccountId,
            request.Notes, _device.DeviceId, userId);
        _db.EmployeeLoans.Add(entry);

        if (cashCode is not null)
        {
            // The default accounts must exist before lines can be posted to their codes.
            await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);
            var loanCode = StandardChartOfAccounts.Current("1105002");
            var given = request.Entry == EmployeeLoanEntry.Out;
            var description = $"{(request.Kind == EmployeeLoanKind.Loan ? "Loan" : "Advance")} " +
                              $"{(given ? "to" : "paid back by")} {employee.Name} ({entry.DocumentNumber})";

            // The entry is saved before its journal is posted so the journal can refer to a stored
            // record. If posting fails, the catch below removes it and saves again, so no handover
            // or repayment is left without its journal.
            await _db.SaveChangesAsync(userId, ct);

            try
            {
                // A handover debits the loan account and credits the cash account with the same
                // amount, keeping the journal balanced.
                var journalId = await _accounting.PostJournalEntryAsync(
                    companyId, request.Date.Date,
                    given ? JournalEntryType.EmployeeAdvance : JournalEntryType.Adjustment, description,
                    given
                        ? new[]
                        {
                            new JournalLineRequest(loanCode, request.Amount, 0, description),
                            new JournalLineRequest(cashCode, 0, request.Amount, description),
                        }
                        // CR loan / DR cash — taking the money back in.
                        : new[]
                        {
                            new JournalLineRequest(cashCode, request.Amount, 0, description),
                            new JournalLineRequest(loanCode, 0, request.Amount, description),
                        },
                    DocumentReferenceType.EmployeeLoan, entry.Id, entry.DocumentNumber, userId, ct);
                entry.SetJournalEntry(journalId, userId);
            }
            catch (Exception ex) when (ex is Lornelor.Domain.Exceptions.DomainException or InvalidOperationException)
            {
                _db.EmployeeLoans.Remove(entry);
                await _db.SaveChangesAsync(userId, ct);
                return Result.Failure<Guid>(ex.Message);
            }
        }

        // This saves the journal link set above. For a recovery, which posts no journal here, it
        // is the only save of the entry.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(entry.Id);
    }
}

/// <summary>
/// Changes how much of a person's running loan or advance comes off each pay. Not how much they
/// have borrowed, and not the amounts already paid against it.
/// </summary>
/// <param name="EmployeeId">The person the loan is for.</param>
/// <param name="Kind">Which of their two running accounts is being changed.</param>
/// <param name="MonthlyInstalment">How much to take off each pay; zero leaves it to the next payroll entry.</param>
public sealed record SetEmployeeLoanInstalmentCommand(
    Guid EmployeeId, EmployeeLoanKind Kind, decimal MonthlyInstalment) : IRequest<Result>;

/// <summary>Updates the instalment on the most recent running loan entry of that account.</summary>
public sealed class SetEmployeeLoanInstalmentCommandHandler :
    IRequestHandler<SetEmployeeLoanInstalmentCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    /// <summary>Handler.</summary>
    public SetEmployeeLoanInstalmentCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<Result> Handle(SetEmployeeLoanInstalmentCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change instalments");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        if (request.MonthlyInstalment < 0)
            return Result.Failure("The monthly instalment can't be below zero.");

        // Both handovers and recoveries qualify, not only repayments paid in. Entries on the same
        // date are ordered by creation time, so the last one recorded wins.
        var entry = await _db.EmployeeLoans
            .Where(l => l.CompanyId == companyId && l.EmployeeId == request.EmployeeId && !l.IsDeleted
                        && l.Kind == request.Kind && l.Entry != EmployeeLoanEntry.In)
            .OrderByDescending(l => l.Date)
            .ThenByDescending(l => l.CreatedOn)
            .FirstOrDefaultAsync(ct);
        if (entry is null)
            return Result.Failure($"There is no {(request.Kind == EmployeeLoanKind.Loan ? "loan" : "advance")} for this employee.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        entry.SetInstalment(request.MonthlyInstalment, userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}

/// <summary>
/// Takes an advance or loan entry back as a mistake — handed over in error, or given to the wrong
/// person. This reverses the journal it posted and marks the record deleted.
/// </summary>
/// <param name="EntryId">The record to cancel.</param>
/// <param name="Date">When the cancellation is posted.</param>
public sealed record CancelEmployeeLoanCommand(Guid EntryId, DateTime Date) : IRequest<Result>, IPostsToBooks
{
    /// <summary>The date the reversal is posted on.</summary>
    public DateTime? PostingDate => Date;
}

/// <summary>Posts the reversing journal and marks the entry deleted.</summary>
public sealed class CancelEmployeeLoanCommandHandler : IRequestHandler<CancelEmployeeLoanCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    /// <summary>Handler.</summary>
    public CancelEmployeeLoanCommandHandler(
        IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<Result> Handle(CancelEmployeeLoanCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "cancel an advance or loan");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var entry = await _db.EmployeeLoans.FirstOrDefaultAsync(
            l => l.Id == request.EntryId && l.CompanyId == companyId && !l.IsDeleted, ct);
        if (entry is null) return Result.Failure("Entry not found.");
        // A recovery made in a final settlement shares the settlement's journal; only cancelling
        // the settlement undoes it.
        if (entry.JournalEntryId is { } shared && await _db.JournalEntries.AnyAsync(
                j => j.Id == shared && j.ReferenceType == DocumentReferenceType.FinalSettlement, ct))
            return Result.Failure("This was recovered in a final settlement; cancel the settlement to undo it.");

        // Refused if recoveries have already been taken against it: undoing the handover would
        // leave the balance below zero.
        if (entry.Entry == EmployeeLoanEntry.Out)
        {
            var book = (await EmployeeLoanBook.LoadAsync(_db, companyId, [entry.EmployeeId], ct)).FirstOrDefault();
            // With no book row for the employee there is nothing to compare, and the cancellation
            // proceeds.
            if (book is not null)
            {
                var outstanding = entry.Kind == EmployeeLoanKind.Loan ? book.LoanBalance : book.AdvanceBalance;
                // For example, a loan of 1,000 with 600 still outstanding gives -400, so it is
                // refused, and the message reports 400 of 1,000 taken back. Math.Max caps the
                // taken-back figure at the full amount if the outstanding balance is already below
                // zero.
                if (outstanding - entry.Amount < 0)
                    return Result.Failure(
                        $"{entry.DocumentNumber} has already been taken back in part " +
                        $"({entry.Amount - Math.Max(0m, outstanding):N0} of {entry.Amount:N0}). " +
                        $"Cancel the recoveries first, or give a repayment entry instead.");
            }
        }

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Entries without a journal, such as recoveries, are only marked deleted.
        if (entry.JournalEntryId is { } oldJournal)
        {
            // Each line reversed by swapping debit and credit, so the loan account returns to
            // what it was before this entry was posted.
            var reversal = (await _db.JournalEntryLines.AsNoTracking()
                    .Where(l => l.JournalEntryId == oldJournal && !l.IsDeleted)
                    .ToListAsync(ct))
                .Select(l => new JournalLineRequest(
                    l.AccountCode, l.CreditAmount, l.DebitAmount, $"Cancelled: {l.Description}"))
                .ToList();

            // With no live lines, nothing is posted, but the entry is still marked deleted.
            if (reversal.Count > 0)
            {
                try
                {
                    await _accounting.PostJournalEntryAsync(
                        companyId, request.Date.Date, JournalEntryType.Adjustment,
                        $"Reversal of {entry.DocumentNumber} — {entry.EmployeeName}", reversal,
                        DocumentReferenceType.EmployeeLoan, entry.Id, entry.DocumentNumber, userId, ct);
                }
                catch (Exception ex) when (ex is Lornelor.Domain.Exceptions.DomainException or InvalidOperationException)
                {
                    // The entry is left undeleted and nothing is saved when the reversal cannot be
                    // posted.
                    return Result.Failure(ex.Message);
                }
            }
        }

        // This is a soft delete: the record stays, and it still counts toward the document serial.
        entry.IsDeleted = true;
        entry.ModifiedOn = DateTime.UtcNow;
        entry.ModifiedBy = userId;
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
