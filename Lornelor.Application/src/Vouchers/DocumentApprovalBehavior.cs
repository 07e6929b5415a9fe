using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// A voucher or document that an approval rule covers doesn't change the books.
/// It goes to the approvals queue and waits for the rule's approvers.
///
/// It only looks at commands that carry an <see cref="ApprovalTicket"/>. The Owner,
/// a user without the document's permission, and documents with no matching rule
/// or level go straight through.
/// </summary>
public sealed class DocumentApprovalBehavior<TRequest, TResponse>(
    IApplicationDbContext db, ICurrentUserService user, IDeviceService device,
    Notifier? notifier = null) : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        if (request is not INeedsApproval needs) return await next();
        // Checked before RunDocument below, whose scope lasts until Handle returns, including
        // everything next() runs.
        if (VoucherApprovals.IsStepOfAnother(request)) return await next();

        // Disposed only when Handle returns, so the scope covers the handler and any commands it
        // sends.
        using var running = VoucherApprovals.RunDocument(request);

        var ticket   = needs.Approval;
        // While an approval is being carried out, the stored command must reach the handler, or it
        // would be held again.
        if (ticket is null || VoucherApprovals.IsApproving || user.CurrentRole == UserRole.Owner
            || !TenantScope.TryGetCompanyId(out var companyId)) return await next();

        var document = ticket.Document;
        var amount   = ticket.Amount;
        var number   = ticket.TargetNumber;

        // Sales/purchase commands know only the entity - look up the document, amount and number here.
        if (ticket.Lookup is { } lookup)
        {
            var facts = await lookup(db, ct);
            // A null from the lookup keeps the ticket's own value.
            document = facts.Document ?? document;
            amount   = facts.Amount ?? amount;
            number   = facts.Number ?? number;
        }

        var permission = ApprovalDocuments.PermissionFor(document, ticket.Action);
        if (permission is not null && !user.HasPermission(permission)) return await next();

        var rule = ApprovalRules.ForDocument(await CompanyOptions.LoadAsync(db, companyId, ct), document);
        // && binds tighter than ||. Create is always checked, but edits and deletes are held only
        // when the rule covers changes.
        if (rule is null || ticket.Action != ApprovalAction.Create && !rule.Changes) return await next();

        var levels = ApprovalRules.LevelsFor(rule, amount);
        // No level applies at this amount, so the document posts directly.
        if (levels.Count == 0) return await next();

        string? party;
        if (ticket.CustomerId is { } customer)
            party = await db.Customers.AsNoTracking().Where(c => c.Id == customer)
                .Select(c => c.Name).FirstOrDefaultAsync(ct);
        else if (ticket.SupplierId is { } supplier)
            party = await db.Suppliers.AsNoTracking().Where(s => s.Id == supplier)
                .Select(s => s.Name).FirstOrDefaultAsync(ct);
        else
            party = null;
        // Blank parts are dropped, so a party with no description gives just the name, with no
        // trailing separator.
        var summary = string.Join(" · ", new[] { party, ticket.Description }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // The request is serialized with its declared type so it can be replayed. Math.Round uses
        // banker's rounding: 10.005 becomes 10.00 and 10.015 becomes 10.02.
        var approval = await VoucherApprovals.HoldDocumentAsync(db, notifier, user, device.DeviceId, companyId, document,
            typeof(TRequest), JsonSerializer.Serialize(request, typeof(TRequest)), ticket.Action,
            ticket.TargetId, number, ticket.Date ?? DateTime.Today, Math.Round(amount, 2), summary,
            levels, ct);
        var verb = VoucherApprovals.ActionText(approval);
        // Only the first level's approvers are named in the message.
        var waiting = await ApprovalRules.WhoAsync(db, companyId, levels[0], ct);

        // The failure is built for the command's own response type (Result<...>).
        var msg = DocumentApprovalMessages.Held(verb, waiting, levels.Count);
        var failure = ShopPlanBehavior<TRequest, TResponse>.Failure(msg);
        if (failure is TResponse fail) return fail;
        // Here the command runs unheld.
        return await next();          // declared something else - fall back rather than crash
    }
}
