/*
 * Posts or reverses the FED for one month as a journal entry, and records the new entry's id in
 * the company's settings JSON under the month's key. Posting sums the Fed of the month's annex
 * lines and makes sure the expense account exists. It then posts Dr expense / Cr 2102003 for that
 * total, dated the month's last day. Reversing reads the recorded entry's lines, posts them with
 * sides swapped and drops the key, so the month can be posted again. Domain and invalid-operation
 * exceptions come back as failure results rather than being thrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Fbr;

/// <summary>post the FED for a month as a journal entry — Dr the FED expense account,
/// Cr 2102003, dated the month's last day. <see cref="Reverse"/> backs it out.</summary>
public sealed record PostFedForMonthCommand(DateTime Month, bool Reverse = false)
    : IRequest<Result<decimal>>, IPostsToBooks
{
    /// <inheritdoc />
    public DateTime? PostingDate =>
        new DateTime(Month.Year, Month.Month, 1).AddMonths(1).AddDays(-1);
}

/// <inheritdoc cref="PostFedForMonthCommand"/>
public sealed class PostFedForMonthCommandHandler
    : IRequestHandler<PostFedForMonthCommand, Result<decimal>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    /// <summary>Initializes a new instance.</summary>
    public PostFedForMonthCommandHandler(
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
    public async Task<Result<decimal>> Handle(PostFedForMonthCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry", "post FED") is { } denied)
            return Result.Failure<decimal>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<decimal>();

        // Normalising to the 1st makes the key and narration the same for any day in the month.
        // monthEnd goes to the next month's 1st and back one day, so a February input ends on the
        // 28th or, in a leap year, the 29th.
        var month = new DateTime(request.Month.Year, request.Month.Month, 1);
        var monthEnd = month.AddMonths(1).AddDays(-1);
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null)
            return Result.Failure<decimal>("No active company.");

        // Read-modify-write the company's settings JSON.
        var options = CompanyOptions.Parse(company.SettingsJson);
        // A copy of the stored map, with null read as empty. It is edited here and written back
        // only through SetSettings once the posting has gone through.
        var months = new Dictionary<string, Guid>(
            options.FedPostings.Months ?? new Dictionary<string, Guid>());
        var key = FedAnnexWork.Key(month);
        // Falls back to the username when there is no user id; this value is used as the actor for
        // every save and posting below.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        const string narrationPrefix = "FED for ";
        var narration = $"{narrationPrefix}{month:MMMM yyyy} (sales tax return Annex-E)";
        try
        {
            if (request.Reverse)
            {
                // A reversal needs the entry id recorded when the month was posted; without one
                // there is nothing to mirror.
                if (!months.TryGetValue(key, out var entryId))
                    return Result.Failure<decimal>($"FED for {month:MMMM yyyy} isn't posted.");

                // Mirror the lines — original narration, reversed sides.
                var lines = await _db.JournalEntryLines.AsNoTracking()
                    .Where(l => l.JournalEntryId == entryId && !l.IsDeleted).ToListAsync(ct);

                // The lines are built as (account, debit, credit, description), as the posting
                // below shows. Passing CreditAmount as the debit and DebitAmount as the credit
                // gives each line its opposite side, under the same date and key.
                await _accounting.PostJournalEntryAsync(companyId, monthEnd,
                    Lornelor.Domain.Enums.JournalEntryType.Adjustment, $"Reversal: {narration}",
                    lines.Select(l => new JournalLineRequest(l.AccountCode, l.CreditAmount,
                        l.DebitAmount, $"Cancelled: {l.Description}")).ToList(),
                    Lornelor.Domain.Enums.DocumentReferenceType.SalesTaxReturn, null,
                    key, userId, ct);

                // The settings are changed only after the reversal posts, so a reversal that
                // throws leaves the month recorded as posted.
                months.Remove(key);
                company.SetSettings((options with { FedPostings = new FedPostings { Months = months } }).ToJson(), userId);
                await _db.SaveChangesAsync(userId, ct);
                return Result.Success(0m);
            }

            // A month already in the map is refused, so it cannot be posted twice without a
            // reversal first.
            if (months.ContainsKey(key))
                return Result.Failure<decimal>(
                    $"FED for {month:MMMM yyyy} is posted already. Cancel it to post again.");

            var annex = await FedAnnexWork.LinesAsync(_db, companyId, month, ct);
            var total = annex.Sum(l => l.Fed);
            // A zero or negative total fails before any account is created or entry posted.
            if (total <= 0)
                return Result.Failure<decimal>(
                    $"No FED for {month:MMMM yyyy}: no sales of items with FED per unit.");

            await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);
            // Creates the "FED on Own Goods" expense account under code 6101 if it is missing; the
            // returned value is the debit account below.
            var expense = await Payroll.PayrollAccounts.EnsureAsync(_db, companyId,
                "FED on Own Goods", "6101",
                Lornelor.Domain.Enums.AccountType.Expense, _device.DeviceId, userId, ct);
            // Saves the accounts just ensured, so they are stored before the journal entry refers
            // to them.
            await _db.SaveChangesAsync(userId, ct);

            // Both lines carry the same total, so the entry balances: for example, a total of 500
            // gives Dr expense 500 and Cr 2102003 500.
            var entryId2 = await _accounting.PostJournalEntryAsync(companyId, monthEnd,
                Lornelor.Domain.Enums.JournalEntryType.Adjustment, narration,
                new[]
                {
                    new JournalLineRequest(expense, total, 0, narration),
                    new JournalLineRequest(StandardChartOfAccounts.Current("2102003"),
                        0, total, narration),
                },
                Lornelor.Domain.Enums.DocumentReferenceType.SalesTaxReturn, null, key, userId, ct);

            // Stores the new entry's id, which a later reversal reads back to mirror its lines.
            months[key] = entryId2;
            company.SetSettings((options with { FedPostings = new FedPostings { Months = months } }).ToJson(), userId);
            await _db.SaveChangesAsync(userId, ct);
            return Result.Success(total);
        }
        catch (Lornelor.Domain.Exceptions.DomainException ex)
        {
            return Result.Failure<decimal>(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure<decimal>(ex.Message);
        }
    }
}
