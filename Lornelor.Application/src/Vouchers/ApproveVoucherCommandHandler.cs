/*
 * Approves a waiting voucher entry for the caller's company. It loads the pending approval, checks
 * that the signed-in user may act at its current level, and builds a history step for the act.
 * Before the last level, it passes the entry on, notifies the next level and the creator, then
 * saves. At the last level, it replays the held action through MediatR inside the scope from
 * VoucherApprovals.Approve(). It then moves attachments to a created voucher, marks the approval
 * approved, notifies the creator and saves once.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>Passes a waiting entry on to its next approval level or, at the last level, approves it and carries out the held action.</summary>
public sealed class ApproveVoucherCommandHandler : IRequestHandler<ApproveVoucherCommand, Result<string>>
{
    /// <summary>
    /// May be null; then the creator's notices below are skipped.
    /// </summary>
    private readonly Notifier? _notifier;
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IMediator _mediator;

    public ApproveVoucherCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IMediator mediator, Notifier? notifier = null)
    {
        _notifier = notifier;
        _db = db; 
        _currentUser = currentUser; 
        _mediator = mediator; 
    }

    public async Task<Result<string>> Handle(ApproveVoucherCommand request, CancellationToken ct)
    {
        // Every lookup filters by this company, so an id from another company reads as not found.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<string>();

        var approval = await _db.VoucherApprovals.FirstOrDefaultAsync(a => a.Id == request.Id && a.CompanyId == companyId, ct);
        if (approval is null) return Result.Failure<string>("Not found.");
        // Only pending entries go on, so approving an already decided entry fails here.
        if (approval.Status != ApprovalStatus.Pending) return Result.Failure<string>("It has been decided already.");

        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        // Worked out before any level change, so WhyNot checks the approver against the level now
        // waiting.
        var levelNow = VoucherApprovals.LevelOf(options, approval);

        var me = await VoucherApprovals.MeAsync(_db, _currentUser, ct);
        if (me is null) return Result.Failure<string>("Sign in again to approve.");
        // WhyNot gives a reason text or null; any reason is returned unchanged as the failure.
        var why = VoucherApprovals.WhyNot(approval, levelNow, me);
        if (why is not null) return Result.Failure<string>(why);

        // The user id as text, or the username when there is no id; used as the actor for every
        // change and save.
        var who = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var name = _currentUser.FullName ?? _currentUser.Username;
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        // The step records the level acted on, read before PassLevel. With three levels needed and
        // level 2 waiting, the label is "Approved (level 2)"; with one level it is just
        // "Approved".
        var step = new ApprovalStep(approval.Level, approval.LevelsNeeded > 1 ? $"Approved (level {approval.Level})" : "Approved", name!, DateTime.UtcNow, note, me.Id.ToString());

        // A middle act only passes the entry along.
        if (!approval.IsLastLevel)
        {
            // After PassLevel, approval.Level names the next level, so the messages below use
            // Level - 1 for the level just approved.
            approval.PassLevel(ApprovalHistory.Add(approval.HistoryJson, step), who);
            var nextLevel = VoucherApprovals.LevelOf(options, approval);
            await VoucherApprovals.NotifyLevelAsync(_db, _notifier, companyId, approval, nextLevel, who, ct);
            // The creator is notified only when CreatedBy parses as a Guid.
            if (_notifier is not null && Guid.TryParse(approval.CreatedBy, out var engineer))
            {
                await _notifier.NotifyAsync(companyId, engineer, $"Approved at level {approval.Level - 1}", $"{name} approved your {VoucherApprovals.ActionText(approval).ToLowerInvariant()} of Rs {approval.Amount:N2}. It now waits for level {approval.Level} of {approval.LevelsNeeded}.", "approvals", approval.Id, userId: who, ct: ct);
            }
            await _db.SaveChangesAsync(who, ct);
            // The reply names who approves next, looked up for the new level after saving.
            return Result.Success<string>($"level {approval.Level - 1} approved; now waiting for {await ApprovalRules.WhoAsync(_db, companyId, nextLevel, ct)}");
        }

        Guid voucherId;
        string number;
        // The scope stays open only for the replayed action and is disposed on the early failure
        // returns too.
        using (VoucherApprovals.Approve())
        {
            if (approval.Document is not null)
            {
                // Entries tied to a document run through the runner, which yields the voucher id
                // and number.
                var saved = await DocumentApprovalRunner.RunAsync(_mediator, approval, ct);
                if (saved.IsFailure) return Result.Failure<string>(saved.Error);
                (voucherId, number) = saved.Value;
            }
            else if (approval.Action == ApprovalAction.Cancel)
            {
                // If the stored request reads back as null, a cancel is built from the target
                // voucher id alone.
                var cancel = System.Text.Json.JsonSerializer.Deserialize<CancelVoucherCommand>(approval.RequestJson)
                    ?? new CancelVoucherCommand(approval.TargetVoucherId!.Value);
                var done = await _mediator.Send(cancel, ct);
                if (done.IsFailure) return Result.Failure<string>(done.Error);
                voucherId = approval.TargetVoucherId!.Value;
                // The stored target number is preferred; the command's returned text is the
                // fallback.
                number = approval.TargetNumber ?? done.Value;
            }
            else if (approval.Action != ApprovalAction.Create && approval.Action != ApprovalAction.Update)
            {
                // Every action other than Create, Update or Cancel is carried out as a delete of
                // the target voucher.
                var removed = await _mediator.Send(new DeleteVoucherCommand(approval.TargetVoucherId!.Value), ct);
                if (removed.IsFailure) return Result.Failure<string>(removed.Error);
                voucherId = approval.TargetVoucherId!.Value;
                number = approval.TargetNumber ?? removed.Value;
            }
            else
            {
                var command = VoucherApprovals.Deserialize(approval.RequestJson);
                if (command is null) return Result.Failure<string>("The voucher could not be read back. Reject it and enter it again.");

                // Update sets VoucherId to the target, so the existing voucher is edited; Create
                // clears it, so a new voucher is made.
                var saved = await _mediator.Send(command with { VoucherId = approval.Action == ApprovalAction.Update ? approval.TargetVoucherId : null }, ct);
                if (saved.IsFailure) return Result.Failure<string>(saved.Error);
                voucherId = saved.Value.VoucherId;
                number = saved.Value.VoucherNumber;

                // A created voucher that came from an import is marked with its import key once it is saved.
                if (approval.Action == ApprovalAction.Create && approval.ImportKey is not null && !saved.Value.PendingApproval)
                {
                    var held = await _db.Vouchers.FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, ct);
                    // If the voucher is not found, nothing is marked.
                    held?.MarkImported(approval.ImportKey, who);
                }
            }
        }

        // Files attached while the entry waited move over to the created voucher.
        if (approval.Action == ApprovalAction.Create)
        {
            // While waiting, files are held under the approval's id with the voucher entity type.
            var files = await _db.Attachments.Where(a => a.CompanyId == companyId && a.EntityType == AttachmentEntityType.Voucher && a.EntityId == approval.Id).ToListAsync(ct);
            foreach (var file in files)
            {
                file.MoveTo(AttachmentEntityType.Voucher, voucherId, who);
            }
        }

        // At the last level the step is added to the history here rather than through PassLevel.
        approval.SetHistory(ApprovalHistory.Add(approval.HistoryJson, step));

        // Stores the approver's name and the resulting voucher id and number on the approval.
        approval.Approve(name!, voucherId, number, who);

        if (_notifier is not null && Guid.TryParse(approval.CreatedBy, out var engineerId))
        {
            // Document entries link to their document's route, or to "approvals" when none is
            // found; other entries link to the route for their voucher kind.
            await _notifier.NotifyAsync(companyId, engineerId, $"{VoucherApprovals.ActionText(approval)} approved", $"{name} approved your {VoucherApprovals.ActionText(approval).ToLowerInvariant()} of Rs {approval.Amount:N2}" + (approval.Action == ApprovalAction.Create ? $": it is saved as {number}." : "."), approval.Document is not null ? ApprovalDocuments.Find(approval.Document)?.Route ?? "approvals" : VoucherRouteNames.For(approval.Kind), voucherId, userId: who, ct: ct);
        }
        await _db.SaveChangesAsync(who, ct);
        // The result is the voucher number, taken from whichever branch above ran.
        return Result.Success<string>(number);
    }
}
