/*
 * Builds a time-ordered trail for one document id within the caller's company. It gathers entries
 * from five sources: the created/modified stamps of whichever document table holds the id,
 * transfer-order milestones, audit-log rows, approval requests and verification requests. Each
 * entry is a DocumentTrailEntry, and the list is sorted by time at the end. A display-name
 * dictionary from NamesAsync is built once and applied through the local Who function, but only to
 * the stamp entries and to a transfer order's cancellation. An id found in no source yields a
 * successful empty list, not a failure.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Audit;

public sealed class GetDocumentTrailQueryHandler
    : IRequestHandler<GetDocumentTrailQuery, Result<IReadOnlyList<DocumentTrailEntry>>>
{
    private readonly IApplicationDbContext _db;

    public GetDocumentTrailQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Common projection shape for every document table, so the chain of lookups below can fall
    /// through with ?? and end with one type.
    /// </summary>
    private sealed record Stamp(
        string Number,
        DateTime CreatedOn,
        string CreatedBy,
        DateTime ModifiedOn,
        string ModifiedBy,
        bool IsDeleted
    );

    public async Task<Result<IReadOnlyList<DocumentTrailEntry>>> Handle(
        GetDocumentTrailQuery request,
        CancellationToken ct
    )
    {
        // Without a company id the handler stops before any query; every later query filters on
        // this id.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<DocumentTrailEntry>>();

        var id = request.DocumentId;
        var entries = new List<DocumentTrailEntry>();

        // Entry creation and later edits, from the document's own stamps.
        // A row that was never edited after it was created shows no change.
        var stamp = await _db.Vouchers.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.VoucherNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.SalesInvoices.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.InvoiceNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.PurchaseInvoices.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.GoodsReceivedNotes.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.CustomerCreditNotes.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.SupplierDebitNotes.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.GoodsDispatchNotes.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.CustomerReturns.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.SupplierReturns.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.DocumentNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.OrderDocuments.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.Number, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct)
            ?? await _db.TransferOrders.AsNoTracking().IgnoreQueryFilters()
                .Where(v => v.Id == id && v.CompanyId == companyId)
                .Select(v => new Stamp(v.OrderNumber, v.CreatedOn, v.CreatedBy, v.ModifiedOn, v.ModifiedBy, v.IsDeleted))
                .FirstOrDefaultAsync(ct);

        // Stamps carry a username or a user id; show the person's name
        // wherever one is known, and the stamp as it stands otherwise.
        var names = await NamesAsync(companyId, ct);
        // Null stays null so the caller's "LORNELOR" fallback applies, and a stamp with no
        // matching user passes through unchanged.
        string? Who(string? who) => who is null ? null : names.GetValueOrDefault(who, who);

        // Stamps come from the first table in the chain that has the id. Each later table is
        // queried only when the earlier ones returned null. IgnoreQueryFilters lets soft-deleted
        // rows be found, so they still show "Deleted".
        if (stamp is not null)
        {
            entries.Add(new(stamp.CreatedOn, Who(stamp.CreatedBy) ?? "LORNELOR", $"Entered {stamp.Number}"));
            // Treats a change within five seconds of creation as part of creation. A row created
            // at 10:00:00 and modified at 10:00:03 shows only "Entered"; modified at 10:00:06 it
            // also shows "Last changed", or "Deleted" when IsDeleted is set.
            if (stamp.ModifiedOn > stamp.CreatedOn.AddSeconds(5))
                entries.Add(new(
                    stamp.ModifiedOn,
                    Who(stamp.ModifiedBy) ?? "LORNELOR",
                    stamp.IsDeleted ? "Deleted" : "Last changed"
                ));
        }

        // Transfer orders record their own milestones.
        var order = await _db.TransferOrders.AsNoTracking().IgnoreQueryFilters()
            .Include(t => t.Lines)
            .FirstOrDefaultAsync(t => t.Id == id && t.CompanyId == companyId, ct);
        // A transfer order is also in the stamp chain, so it gets its "Entered" line as well as
        // these milestones. Approved, issued and received names are shown as stored, without the
        // Who lookup.
        if (order is not null)
        {
            if (order.ApprovedDate is { } approved)
                entries.Add(new(approved, order.ApprovedBy ?? "", "Approved"));
            // The vehicle part appears only when VehicleNo is set, and the driver only inside it.
            // With vehicle "AB12" and driver "Sam" the text is "Sent: in transit (vehicle AB12,
            // driver Sam)"; a driver without a vehicle is not shown.
            if (order.IssuedDate is { } issued)
                entries.Add(new(issued, order.IssuedBy ?? "", "Sent: in transit" +
                    (order.VehicleNo is null ? "" : $" (vehicle {order.VehicleNo}" +
                        (order.DriverName is null ? "" : $", driver {order.DriverName}") + ")")));
            if (order.ReceivedDate is { } received)
            {
                // Any non-deleted line with a positive shortfall switches the suffix on, and the
                // total sums QuantityShort over all non-deleted lines. The format gives e.g.
                // 1234.5 as "1,234.5"; a null suffix concatenates as nothing.
                string? loss = order.Lines.Any(l => !l.IsDeleted && l.QuantityShort > 0)
                    ? $" ({order.Lines.Where(l => !l.IsDeleted).Sum(l => l.QuantityShort):#,0.##} short, written off)" : null;
                entries.Add(new(received, order.ReceivedBy ?? "",
                    (order.Status == TransferOrderStatus.PartReceived ? "Part received" : "Received") + loss));
            }
            // A cancellation has no date of its own here, so the order's ModifiedOn and ModifiedBy
            // stand in for when and by whom.
            if (order.Status == TransferOrderStatus.Cancelled)
                entries.Add(new(order.ModifiedOn, Who(order.ModifiedBy) ?? "LORNELOR",
                    "Cancelled" + (order.CancelReason is null ? "" : $": {order.CancelReason}")));
        }

        // Everything else comes off the audit trail.
        var logs = await _db.AuditLogs.AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.EntityId == (Guid?)id)
            .Select(a => new { a.CreatedOn, a.Username, a.Action, a.Description })
            .ToListAsync(ct);
        // Audit usernames are shown as logged, not mapped through the name dictionary.
        entries.AddRange(logs.Select(l => new DocumentTrailEntry(
            l.CreatedOn, l.Username, $"{ActionText(l.Action)}: {l.Description}")));

        // The approvals on this document. The full back-and-forth is read
        // from the request's history; a request without one shows the
        // request itself and its last decision.
        var approvals = await _db.VoucherApprovals.AsNoTracking()
            .Where(a => a.CompanyId == companyId && (a.VoucherId == (Guid?)id || a.TargetVoucherId == (Guid?)id))
            .Select(a => new { a.HistoryJson, a.CreatedOn, a.RequestedBy, a.Status, a.DecidedOn, a.DecidedBy, a.DecisionNote })
            .ToListAsync(ct);
        foreach (var a in approvals)
        {
            var steps = Application.Features.Vouchers.ApprovalHistory.Read(a.HistoryJson);
            // With no history steps the request is shown alone. A decision is then added only if
            // DecidedOn is set, reading "Rejected: note" for a rejection and "Approved" for any
            // other status.
            if (steps.Count == 0)
            {
                entries.Add(new(a.CreatedOn, a.RequestedBy, "Sent for approval"));
                if (a.DecidedOn is { } decided)
                    entries.Add(new(decided, a.DecidedBy ?? "",
                        a.Status == Domain.Enums.ApprovalStatus.Rejected ? $"Rejected: {a.DecisionNote}" : "Approved"));
                continue;
            }
            // Level 0 is the submission, so its decision is lower-cased in brackets, e.g. "Sent
            // for approval (resubmitted)". Other levels show the decision text as is, and a
            // non-null note is appended after a colon.
            entries.AddRange(steps.Select(s => new DocumentTrailEntry(
                s.On, s.By, (s.Level == 0 ? $"Sent for approval ({s.Decision.ToLowerInvariant()})" : s.Decision)
                    + (s.Note is null ? "" : $": {s.Note}"))));
        }

        // Verifications on this document: who asked whom, and the answer.
        var verifications = await _db.VerificationRequests.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.RecordId == id)
            .Select(v => new { v.CreatedOn, v.FromName, v.ToName, v.Note, v.Status, v.Response, v.RespondedOn })
            .ToListAsync(ct);
        foreach (var v in verifications)
        {
            // Blank or whitespace notes are dropped, so no dangling colon appears.
            entries.Add(new(v.CreatedOn, v.FromName, $"Sent to {v.ToName} to verify"
                + (string.IsNullOrWhiteSpace(v.Note) ? "" : $": {v.Note}")));
            if (v.RespondedOn is { } answered)
                entries.Add(new(answered, v.ToName, $"{v.Status}"
                    + (string.IsNullOrWhiteSpace(v.Response) ? "" : $": {v.Response}")));
        }

        // OrderBy is stable, so entries with equal times keep the order they were added: stamps,
        // transfer milestones, audit logs, approvals, then verifications.
        return Result.Success<IReadOnlyList<DocumentTrailEntry>>(
            entries.OrderBy(e => e.On).ToList()
        );
    }

    // User ids and usernames to display names, for this account's users.
    private async Task<Dictionary<string, string>> NamesAsync(Guid companyId, CancellationToken ct)
    {
        // Each user's id, username and full name is loaded once per request. Which users are
        // included is decided by AccountAccess.NamesFor.
        var users = await Application.Features.Auth.AccountAccess.NamesFor(_db.Users.AsNoTracking().IgnoreQueryFilters(), _db, companyId)
            .Select(u => new { u.Id, u.Username, u.FullName })
            .ToListAsync(ct);

        // Case-insensitive keys let a stamp match a username whatever its casing.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in users)
        {
            // Falls back to the username when the full name is blank. Both the id string and the
            // username map to the same name, since stamps may hold either.
            var name = string.IsNullOrWhiteSpace(x.FullName) ? x.Username : x.FullName;
            names[x.Id.ToString()] = name;
            names[x.Username] = name;
        }
        return names;
    }

    /// <summary>
    /// Actions without a wording here fall back to the enum member's name.
    /// </summary>
    private static string ActionText(AuditAction action) => action switch
    {
        AuditAction.Create => "Created",
        AuditAction.Update => "Changed",
        AuditAction.Delete => "Deleted",
        AuditAction.Download => "Downloaded / shared",
        AuditAction.Print => "Printed",
        _ => action.ToString(),
    };
}
