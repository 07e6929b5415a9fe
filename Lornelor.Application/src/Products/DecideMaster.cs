/*
 * Records an administrator's or manager's decision on a newly entered product or chart-of-accounts
 * entry that is still awaiting approval. The handler checks the caller's role and company first.
 * It then loads the pending record in that company and either clears its awaiting flag or switches
 * it off. If approval alerts are on and the record's creator resolves to a user, it notifies that
 * person. It then saves and writes an audit entry.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// An administrator or manager signs off on a brand-new product or account someone else
/// entered, or sends it straight back (<paramref name="Approve"/> false — it stays off).
/// </summary>
public sealed record DecideMasterCommand(MasterKind Kind, Guid Id, bool Approve) : IRequest<Result>;

public sealed class DecideMasterCommandHandler : IRequestHandler<DecideMasterCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    private readonly IAuditService _audit;
    /// <summary>
    /// Optional and may be null. OnAsync receives it, and TellAsync is handed it with the
    /// null-forgiving operator only after OnAsync reports alerts on.
    /// </summary>
    private readonly Verification.Notifier? _notifier;

    public DecideMasterCommandHandler(IApplicationDbContext db, ICurrentUserService user,
        IAuditService audit, Verification.Notifier? notifier = null)
    {
        _db = db; _user = user; _audit = audit; _notifier = notifier;
    }

    public async Task<Result> Handle(DecideMasterCommand request, CancellationToken ct)
    {
        // The role check comes first, so an unauthorised caller is turned away before the tenant
        // lookup or any query.
        if (!MasterApprovals.Approves(_user.CurrentRole))
            return Result.Failure("Only an administrator or manager can approve new items and accounts.");

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // The user id as text is preferred, falling back to the username when there is no id; this
        // value stamps every change, the alert and the save.
        var by = _user.UserId?.ToString() ?? _user.Username;

        // Left unassigned here; each branch below sets all four before the shared alert and audit
        // code reads them.
        string what, code;
        Guid id;
        string enteredBy;

        if (request.Kind == MasterKind.Item)
        {
            var product = await _db.Products.FirstOrDefaultAsync(
                p => p.Id == request.Id && p.CompanyId == companyId && !p.IsDeleted, ct);
            if (product is null) return Result.Failure("Item not found.");
            // Only records still pending can be decided, so a second decision on the same record
            // fails instead of flipping an earlier one.
            if (!product.AwaitingApproval)
                return Result.Failure($"{product.Name} isn't waiting for approval.");

            if (request.Approve)
                product.SetAwaitingApproval(false, by);
            else
                product.UpdateDetails(null, null, null, null, null, null, null, null, null, null, null,
                    isActive: false, by);       // the live flag stays off; the record stays

            what = $"item {product.Code} {product.Name}";
            code = product.Code;
            id = product.Id;
            enteredBy = product.CreatedBy;
        }
        else
        {
            var account = await _db.ChartOfAccounts.FirstOrDefaultAsync(
                a => a.Id == request.Id && a.CompanyId == companyId && !a.IsDeleted, ct);
            if (account is null) return Result.Failure("Account not found.");
            if (!account.AwaitingApproval)
                return Result.Failure($"{account.Name} isn't waiting for approval.");

            if (request.Approve)
                account.SetAwaitingApproval(false, by);
            else
                account.Update(null, isActive: false, by);

            what = $"account {account.Code} {account.Name}";
            code = account.Code;
            id = account.Id;
            enteredBy = account.CreatedBy;
        }

        // Someone has to be waiting when this comes back either way: the reject is no less the
        // maker's problem to act on than the approve.
        bool area = await Verification.ApprovalAlerts.OnAsync(_db, _notifier, companyId, ct);
        // The creator is resolved from the record's CreatedBy text and looked up only when alerts
        // are on; a null result means no message is sent.
        var asker = area ? await Verification.ApprovalAlerts.UserOfAsync(_db, companyId, enteredBy, ct) : null;
        if (area && asker != null)
            await Verification.ApprovalAlerts.TellAsync(_notifier!, companyId, [asker.Value], _user.UserId,
                $"New {(request.Kind == MasterKind.Item ? "item" : "account")} {code} {(request.Approve ? "approved" : "rejected")}",
                request.Approve
                    ? $"{_user.FullName ?? _user.Username} approved the {what}: it can be used now."
                    : $"{_user.FullName ?? _user.Username} rejected the {what}: it was switched off. Correct it and switch it on again to ask once more.",
                request.Kind == MasterKind.Item ? "products" : "chart-of-accounts", id, by, ct);

        await _db.SaveChangesAsync(by, ct);
        // The audit runs only after the save and uses AuditAction.Created for both outcomes, so
        // approve and reject differ only in the message text.
        await _audit.LogAsync(
            "Approvals",
            request.Kind == MasterKind.Item ? "Product" : "ChartOfAccount",
            id,
            AuditAction.Created,
            $"{(request.Approve ? "Approved" : "Rejected")} new {what}.",
            null, null, ct);

        return Result.Success();
    }
}
