/*
 * Handles a MediatR request that sets one account's yearly budget for the active company. The
 * handler checks permission, the active company, the year range and that the code names a live,
 * non-heading account. It then inserts a BudgetEntry or updates the matching one, and saves under
 * the current user's identity.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;



using Lornelor.Application.Common;

using Lornelor.Application.Common.Interfaces;

using Lornelor.Domain.Entities;



namespace Lornelor.Application.Features.Budgeting;



/// <summary>

/// Files (or changes) the budget for one account in one year. Keyed on company, year and account code,

/// so a repeated save updates the amount rather than piling up duplicates.

/// </summary>

public record SetBudgetEntryCommand(int Year, string AccountCode, decimal Amount) : IRequest<Result>;



public sealed class SetBudgetEntryCommandHandler : IRequestHandler<SetBudgetEntryCommand, Result>

{

    private readonly IApplicationDbContext _context;

    private readonly ICurrentUserService _currentUser;

    private readonly IDeviceService _deviceService;



    public SetBudgetEntryCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService deviceService)

    {

        _context = context;

        _currentUser = currentUser;

        _deviceService = deviceService;

    }



    public async Task<Result> Handle(SetBudgetEntryCommand request, CancellationToken cancellationToken)

    {

        // Only people who manage the company can set the plan.

        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "set budgets") is { } denied)

            return Result.Failure(denied);



        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);

        if (company is null)

            return Result.Failure("No active company for this account. Please sign in again.");



        // The year must lie between 2000 and 2100 inclusive, so 1999 or 2101 is rejected before
        // any lookup.
        if (request.Year is < 2000 or > 2100)

            return Result.Failure("Enter a valid year.");



        // A null code becomes empty and surrounding spaces are dropped, so " 4000 " matches
        // account 4000.
        var code = request.AccountCode?.Trim() ?? string.Empty;

        // Read without tracking, since the account only supplies its code and name; soft-deleted
        // accounts are skipped.
        var account = await _context.ChartOfAccounts.AsNoTracking()

            .FirstOrDefaultAsync(a => a.CompanyId == company.Id && !a.IsDeleted && a.Code == code, cancellationToken);

        if (account is null)

            return Result.Failure($"There is no account {code} in the chart of accounts.");

        if (account.IsGroup)

            return Result.Failure($"{account.Code} {account.Name} is a heading. Budget one of the accounts under it.");



        // Uses the username when UserId is null; this value goes to the entry and to the save.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;



        // A tracked query, so changes SetAmount makes on a found row are picked up by the save
        // below.
        var existing = await _context.BudgetEntries.FirstOrDefaultAsync(

            b => b.CompanyId == company.Id && b.Year == request.Year && b.AccountCode == code, cancellationToken);



        if (existing is null)

        {

            _context.BudgetEntries.Add(new BudgetEntry(

                company.Id, request.Year, account.Code, account.Name, request.Amount, _deviceService.DeviceId, userId));

        }

        else

        {

            existing.SetAmount(request.Amount, account.Name, userId);

        }



        // Nothing is written before this call; the insert and the update are both persisted here.
        await _context.SaveChangesAsync(userId, cancellationToken);

        return Result.Success();

    }

}
