/*
 * Saves or clears one month's closing stock in the company's settings JSON. It checks permission,
 * the company, the hand-entry feature, a non-negative amount and the books lock on the month's
 * last day, then rebuilds the list with that month replaced. The list is stored sorted by month
 * and saved once under the acting user.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Accounting;

public sealed class SaveClosingStockCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser)
    : IRequestHandler<SaveClosingStockCommand, Result>
{
    public async Task<Result> Handle(SaveClosingStockCommand request, CancellationToken ct)
    {
        var deny = PermissionGuard.Deny(currentUser, "CanManageCompany", "enter closing stock");
        if (deny is not null) return Result.Failure(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("Company not found.");
        var options = CompanyOptions.Parse(company.SettingsJson);
        if (!options.Features.ManualClosingStock)
            return Result.Failure("Closing stock entered by hand is off in Company Settings.");

        if (request.Amount is < 0m)
            return Result.Failure("Closing stock can't be below zero.");

        // Any day maps to the month's last day at midnight, e.g. 15 Feb 2024 becomes 1 Feb, then 1
        // Mar, then 29 Feb 2024.
        var end = new DateTime(request.Month.Year, request.Month.Month, 1).AddMonths(1).AddDays(-1);

        // A month inside a locked period can't be given a figure or cleared.
        var lockMsg = await BooksLock.CheckAsync(db, companyId, end, ct);
        if (lockMsg is not null) return Result.Failure(lockMsg);

        // Dropping every entry on that date first makes a save replace it and leaves at most one
        // entry per month.
        var stocks = options.Statements.ClosingStock.Where(c => c.Month.Date != end).ToList();

        var existing = options.Statements.ClosingStock.FirstOrDefault(c => c.Month.Date == end);
        // A frozen month passes only when resaved unfrozen with the same amount, which is how it
        // is unfrozen; a null amount counts as a change.
        if (existing is { Frozen: true } && (request.Frozen || request.Amount != existing.Amount))
            return Result.Failure($"{end:MMMM yyyy} is frozen. Unfreeze it first to change it.");

        // With no amount the month stays removed, which clears it.
        if (request.Amount is { } amount)
            stocks.Add(new ClosingStockEntry { Month = end, Amount = amount, Frozen = request.Frozen });
        else if (request.Frozen)
            return Result.Failure("Enter a figure before freezing the month.");

        var updated = options with
        {
            Statements = options.Statements with
            {
                ClosingStock = stocks.OrderBy(c => c.Month).ToList()
            }
        };
        // The user id when present, else the username, is recorded as the editor.
        var who = currentUser.UserId?.ToString() ?? currentUser.Username;
        company.SetSettings(updated.ToJson(), who);
        await db.SaveChangesAsync(who, ct);
        return Result.Success();
    }
}
