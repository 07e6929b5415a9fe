/*
 * Reads and replaces a company's cheque layouts, which live inside the company's settings JSON,
 * through two MediatR handlers. The query finds the tenant company, loads its options and falls
 * back to one default layout. The save command checks the settings permission, then the tenant,
 * then every layout. Only after that does it load the company and write the settings back with
 * just the layout list swapped.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Accounting;

/// <summary>The company's cheque face-layouts; one stock layout when none are saved.</summary>
public sealed record GetChequeLayoutsQuery : IRequest<Result<IReadOnlyList<ChequeLayout>>>;

public sealed class GetChequeLayoutsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetChequeLayoutsQuery, Result<IReadOnlyList<ChequeLayout>>>
{
    public async Task<Result<IReadOnlyList<ChequeLayout>>> Handle(GetChequeLayoutsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ChequeLayout>>();

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        // A null or empty saved list gives one default-constructed layout, so the query returns at
        // least one item.
        var layouts = options.ChequeLayouts is { Count: > 0 } saved ? saved : [new ChequeLayout()];
        return Result.Success<IReadOnlyList<ChequeLayout>>(layouts);
    }
}

/// <summary>Replaces the cheque layouts, keeping the rest of the company options.</summary>
public sealed record SaveChequeLayoutsCommand(IReadOnlyList<ChequeLayout> Layouts) : IRequest<Result>;

public sealed class SaveChequeLayoutsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SaveChequeLayoutsCommand, Result>
{
    public async Task<Result> Handle(SaveChequeLayoutsCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant lookup, so a user without the permission is
        // refused even when no company is active.
        if (PermissionGuard.Deny(currentUser, "CanManageSettings", "change cheque layouts") is { } denial)
            return Result.Failure(denial);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // An empty list passes both checks and is saved as no layouts; the query then returns the
        // stock layout.
        if (request.Layouts.Any(l => string.IsNullOrWhiteSpace(l.Name)))
            return Result.Failure("Give every cheque layout a name (the bank's).");
        // The bounds are inclusive: a width of 50 or 300 passes, 49 or 301 fails.
        if (request.Layouts.Any(l =>
                l.WidthMm is < 50 or > 300 || l.HeightMm is < 30 or > 200 || l.FontSize is < 6 or > 24))
            return Result.Failure("A cheque is 50 to 300 mm wide and 30 to 200 mm high; letters are 6 to 24 points.");

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null)
            return Result.Failure("No active company.");

        // The existing settings are parsed and copied with only the layout list replaced, so the
        // other company options are kept.
        var options = CompanyOptions.Parse(company.SettingsJson);
        // The audit name is the user id as text when there is one, otherwise the username.
        var user = currentUser.UserId?.ToString() ?? currentUser.Username;
        company.SetSettings(
            (options with { ChequeLayouts = request.Layouts.ToList() }).ToJson(),
            user);
        await db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
