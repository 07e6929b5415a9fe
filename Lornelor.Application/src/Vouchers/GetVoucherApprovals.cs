using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>One approval request, ready for the inbox. Carries its own progress:
/// whose level it is at, how many levels it needs, who is holding it now.</summary>
public record VoucherApprovalDto(
    Guid Id,
    VoucherKind Kind,
    DateTime VoucherDate,
    decimal Amount,
    string? Description,
    string RequestedBy,
    DateTime RequestedOn,
    ApprovalStatus Status,
    string? DecidedBy,
    DateTime? DecidedOn,
    string? DecisionNote,
    string? VoucherNumber,
    ApprovalAction Action = ApprovalAction.New,
    string? TargetNumber = null,
    int Level = 1,
    int LevelsNeeded = 1,
    string? WaitingFor = null,
    bool CanDecide = false,
    IReadOnlyList<ApprovalStep>? History = null,
    // Set when the request is really about another document.
    string? Document = null)
{
    public bool IsPending => Status == ApprovalStatus.Pending;

    /// <summary>
    /// A Document title takes precedence over the voucher kind, and the kind loses its " voucher"
    /// suffix.
    /// </summary>
    public string KindText => Document != null ? ApprovalDocuments.TitleOf(Document)
        : VoucherPosting.KindName(Kind).Replace(" voucher", "");
    public string ActionText => Action switch
    {
        ApprovalAction.Amend => $"Change {TargetNumber}",
        ApprovalAction.Cancel => $"Cancel {TargetNumber}",
        ApprovalAction.Purge => $"Delete {TargetNumber}",
        _ => "New"
    };
    /// <summary>Empty at level 1 of 1, so level 1 of 1 is never seen.</summary>
    public string LevelText => LevelsNeeded <= 1 ? string.Empty
        : $"Level {Math.Min(Level, LevelsNeeded)} of {LevelsNeeded}";
    public string StatusText => Status switch
    {
        ApprovalStatus.Approved => $"{Action switch
            {
                ApprovalAction.New => $"Approved → {VoucherNumber}",
                ApprovalAction.Amend => $"Approved: {TargetNumber} changed",
                ApprovalAction.Cancel => $"Approved: {TargetNumber} cancelled",
                _ => $"Approved: {TargetNumber} deleted"
            }}{(DecidedBy is null ? "" : $" by {DecidedBy}")}",
        ApprovalStatus.Rejected => $"Rejected{(DecidedBy is null ? "" : $" by {DecidedBy}")}" +
                                   $"{(DecisionNote is null ? "" : $": {DecisionNote}")}",
        _ => $"Waiting{(LevelsNeeded > 1 ? $" (level {Level} of {LevelsNeeded})" : "")}{(WaitingFor is null ? "" : $" for {WaitingFor}")}"
    };
    /// <summary>
    /// Times are shown in the machine's local time. Null or empty history gives an empty string.
    /// </summary>
    public string HistoryText => History is { Count: > 0 }
        ? string.Join("  ·  ", History.Select(s => $"{s.Decision} by {s.By} {s.On.ToLocalTime():dd MMM HH:mm}" +
            (s.Note is null ? "" : $" ({s.Note})")))
        : string.Empty;
}

public record GetVoucherApprovalsQuery(bool PendingOnly = false)
    : IRequest<Result<IReadOnlyList<VoucherApprovalDto>>>;

public sealed class GetVoucherApprovalsQueryHandler(
    IApplicationDbContext db, ICurrentUserService? currentUser = null)
    : IRequestHandler<GetVoucherApprovalsQuery, Result<IReadOnlyList<VoucherApprovalDto>>>
{
    public async Task<Result<IReadOnlyList<VoucherApprovalDto>>> Handle(
        GetVoucherApprovalsQuery request, CancellationToken ct)
    {
        // Without a company in scope, this fails before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<VoucherApprovalDto>>();

        // The inbox is never long (pending is rarely above a few dozen), but an
        // owner who never cleans out the decided ones should not hold a page open
        // over a thousand rows.
        var query = db.VoucherApprovals.AsNoTracking().Where(a => a.CompanyId == companyId);
        if (request.PendingOnly) query = query.Where(a => a.Status == ApprovalStatus.Pending);
        // Sorted by the Status enum's value, then newest first, before the 300-row cap, so the
        // oldest rows of the last status are the ones dropped. With PendingOnly the cap counts
        // pending rows only.
        var rows = await query.OrderBy(a => a.Status).ThenByDescending(a => a.CreatedOn)
            .Take(300).ToListAsync(ct);

        // What each unfinished request is waiting for, and whether you
        // could do anything about it. Looked up once, not per row.
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);

        // What you can actually do with each one.
        var me = await VoucherApprovals.MeAsync(db, currentUser, ct);

        var list = new List<VoucherApprovalDto>();
        foreach (var a in rows)
        {
            string? waitingFor = null;
            var canDecide = false;
            // Only pending rows get WaitingFor and CanDecide; decided rows keep null and false.
            if (a.Status == ApprovalStatus.Pending)
            {
                var level = VoucherApprovals.LevelOf(options, a);
                // This is one lookup per pending row, unlike the company options above.
                waitingFor = await ApprovalRules.WhoAsync(db, companyId, level, ct);
                // With no resolved user, nobody can decide. A null from WhyNot means the user may
                // decide.
                canDecide = me != null
                            && VoucherApprovals.WhyNot(a, level, me, false) == null;
            }
            list.Add(new VoucherApprovalDto(a.Id, a.Kind, a.VoucherDate, a.Amount, a.Description,
                a.RequestedBy, a.CreatedOn, a.Status, a.DecidedBy, a.DecidedOn, a.DecisionNote,
                a.VoucherNumber, a.Action, a.TargetNumber, a.Level, a.LevelsNeeded, waitingFor, canDecide,
                ApprovalHistory.Read(a.HistoryJson), a.Document));
        }
        return Result.Success<IReadOnlyList<VoucherApprovalDto>>(list);
    }
}
