/*
 * Copies one account from the current business's chart into each chosen sister business and
 * returns one outcome row per target. It first checks the tenant, the permission and whether
 * sister charts are switched off. For each distinct target it then reports an account already
 * there, renames it when RenameToo is set, or adds it through SisterCharts.AddWithParentsAsync. A
 * failed target does not stop the loop, and one audit entry is written only if some target
 * succeeded.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public record ShareAccountCommand(Guid AccountId, IReadOnlyList<Guid> ToBusinessIds, bool RenameToo = false)
    : IRequest<Result<IReadOnlyList<ShareAccountResultDto>>>;

public sealed class ShareAccountCommandHandler
    : IRequestHandler<ShareAccountCommand, Result<IReadOnlyList<ShareAccountResultDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly ISender _sender;
    private readonly IAuditService _audit;

    public ShareAccountCommandHandler(IApplicationDbContext db, ICurrentUserService me, ISender sender, IAuditService audit)
    { _db = db; _me = me; _sender = sender; _audit = audit; }

    public async Task<Result<IReadOnlyList<ShareAccountResultDto>>> Handle(ShareAccountCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var businessId)) return TenantScope.MissingCompany<IReadOnlyList<ShareAccountResultDto>>();
        var denied = PermissionGuard.Deny(_me, "CanCreateJournalEntry", "add accounts");
        if (denied is not null) return Result.Failure<IReadOnlyList<ShareAccountResultDto>>(denied);

        // SwitchedOff returns a message when sister charts are off in this company's options; null
        // lets the share go ahead.
        if (SisterCharts.SwitchedOff(await CompanyOptions.LoadAsync(_db, businessId, ct)) is { } off)
            return Result.Failure<IReadOnlyList<ShareAccountResultDto>>(off);

        var mine = await SisterCharts.AccountsOfAsync(_db, businessId, ct);
        var account = mine.FirstOrDefault(a => a.Id == request.AccountId);
        if (account is null) return Result.Failure<IReadOnlyList<ShareAccountResultDto>>("Account not found.");
        // The source chart keyed by id is handed to AddWithParentsAsync together with the target's
        // chart.
        var byId = mine.ToDictionary(a => a.Id);

        var sisters = await SisterCharts.ListAsync(_db, _me, ct);
        // Only businesses that ListAsync returns for the current user can be targets; any other id
        // gets a failed row.
        var sisterById = sisters.ToDictionary(b => b.Id);
        var results = new List<ShareAccountResultDto>();

        // A null list counts as empty, and Distinct drops duplicate ids so each target gets one
        // row.
        foreach (var other in (request.ToBusinessIds ?? Array.Empty<Guid>()).Distinct())
        {
            if (!sisterById.TryGetValue(other, out var otherBusiness))
            { results.Add(new ShareAccountResultDto(other, "Business", false, "You don't manage that business.")); continue; }

            // Codes match ignoring case, so "a100" in the target counts as "A100".
            var otherByCode = (await SisterCharts.AccountsOfAsync(_db, other, ct)).ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);

            // The push makes the target the current company for commands sent in this pass; the
            // using undoes it at the end of each pass, including on continue.
            using var acts = CurrentCompanyAccessor.Push(other, CurrentCompanyAccessor.ClientId);

            if (otherByCode.TryGetValue(account.Code, out var there))
            {
                // Names are compared trimmed and ignoring case, so " Cash " and "cash" count as
                // already there.
                if (string.Equals(there.Name.Trim(), account.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                    results.Add(new ShareAccountResultDto(other, otherBusiness.Name, true, $"Already there: {there.Code} {there.Name}."));
                else if (!request.RenameToo)
                    results.Add(new ShareAccountResultDto(other, otherBusiness.Name, false, $"Code {there.Code} is \"{there.Name}\" there; left as it is."));
                else
                {
                    // Keeps the target account's id, parent, code, type, flags and details, and
                    // replaces only its name.
                    var done = await _sender.Send(new SaveAccountCommand(
                        there.Id, there.ParentAccountId, there.Code, account.Name, there.IsGroup, there.AccountType, there.IsActive,
                        SisterCharts.DetailsOf(there)), ct);
                    results.Add(done.IsSuccess
                        ? new ShareAccountResultDto(other, otherBusiness.Name, true, $"Renamed {there.Code} from \"{there.Name}\" to \"{account.Name}\".")
                        : new ShareAccountResultDto(other, otherBusiness.Name, false, done.Error));
                }
                continue;
            }
            // A null result means the account was added; otherwise the text follows "Not added: ".
            var failure = await SisterCharts.AddWithParentsAsync(_sender, _db, other, account, byId, otherByCode, ct);
            results.Add(failure is null
                ? new ShareAccountResultDto(other, otherBusiness.Name, true, $"Added {account.Code} {account.Name}.")
                : new ShareAccountResultDto(other, otherBusiness.Name, false, "Not added: " + failure));
        }

        if (results.Any(r => r.Done))
            await _audit.LogAsync("Accounting", "ChartOfAccounts", account.Id, AuditAction.Update,
                $"{account.Code} {account.Name} shared: " + string.Join("; ", results.Select(r => $"{r.Business}: {r.Message}")), ct: ct);
        // Succeeds even when every target failed; each target's outcome is in its row.
        return Result.Success<IReadOnlyList<ShareAccountResultDto>>(results);
    }
}
