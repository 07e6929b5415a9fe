using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Posts a freehand journal entry that doesn't come from any document — the accountant has
/// picked the debits and credits by hand — the "Manual Journal".
/// </summary>
public sealed class CreateManualJournalCommandHandler(
    IApplicationDbContext context,
    IAccountingService accounting,
    ICurrentUserService currentUser)
    : IRequestHandler<CreateManualJournalCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(CreateManualJournalCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked first, so a user without it gets no hint about the active company
        // or its closed periods.
        if (PermissionGuard.Deny(currentUser, "CanCreateJournalEntry", "post journal entries") is { } denied)
            return Result.Failure<Guid>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // The entry date is checked against this company's closed periods before any account is
        // looked up, so a locked date fails whatever the lines contain.
        if (await BooksLock.CheckAsync(context, company.Id, request.EntryDate, cancellationToken) is { } locked)
            return Result.Failure<Guid>(locked);

        // A journal line has to point at a real account. So every code is checked against the
        // chart of accounts, and a heading (one that only totals the accounts below it) is
        // turned away: money is never posted to a total. A code that isn't in the chart at all
        // gets the plainer message — "there is no account X".
        var codes = request.Lines.Select(l => l.AccountCode.Trim()).Distinct().ToList();
        var found = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == company.Id && !a.IsDeleted && codes.Contains(a.Code))
            .Select(a => new { a.Code, a.Name, a.IsGroup })
            .ToListAsync(cancellationToken);

        // Codes were trimmed and de-duplicated above, so " 1100" and "1100" count as one. Only the
        // first missing code is reported.
        var unknown = codes.FirstOrDefault(c => found.All(a => a.Code != c));
        if (unknown is not null)
            return Result.Failure<Guid>($"There is no account {unknown} in the chart of accounts.");

        // This only runs once every code is known, and it names just the first heading found.
        var heading = found.FirstOrDefault(a => a.IsGroup);
        if (heading is not null)
            return Result.Failure<Guid>($"{heading.Code} {heading.Name} is a heading that totals the accounts under it. Post to one of those accounts instead.");

        // Recorded against the signed-in accountant.
        var enteredBy = currentUser.UserId?.ToString() ?? currentUser.Username;

        // If there are no lines, both account checks pass and the request goes straight on to
        // posting.
        var id = await accounting.PostJournalEntryAsync(
            company.Id, request.EntryDate, JournalEntryType.Adjustment, request.Description, request.Lines,
            DocumentReferenceType.Manual, enteredBy: enteredBy, cancellationToken: cancellationToken);

        return Result.Success(id);
    }
}
