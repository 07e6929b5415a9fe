/*
 * Cancels a single event stored in a letter of credit's JSON event list and undoes its
 * bookkeeping. After the permission and company checks, the handler reverses the event's journal
 * entry if it has one. It then soft-deletes any linked supplier payment and rolls back the
 * supplier and bill figures. Finally it drops the event, rewrites the JSON and saves everything in
 * one call.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;
using DRef = Lornelor.Domain.Enums.DocumentReferenceType;

namespace Lornelor.Application.Features.Purchases;

public sealed class CancelLcEventCommandHandler : IRequestHandler<CancelLcEventCommand, Result>
{
    private readonly IApplicationDbContext _db; private readonly IAccountingService _accounting; private readonly ICurrentUserService _currentUser;
    public CancelLcEventCommandHandler(IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser)
    { _db=db; _accounting=accounting; _currentUser=currentUser; }

    public async Task<Result> Handle(CancelLcEventCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "cancel LC entries");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();
        var lc = await _db.LettersOfCredit.FirstOrDefaultAsync(l => l.Id==request.LcId && l.CompanyId==companyId && !l.IsDeleted, ct);
        if (lc is null) return Result.Failure("LC not found.");
        var events = LcStore.Events(lc.EventsJson);
        var e = events.FirstOrDefault(x=>x.Id==request.EventId);
        if (e is null) return Result.Failure("Entry not found.");
        // Margin can be cancelled only while the unused margin still covers it. With 300 left and
        // a 500 event, 200 is already consumed, so the cancellation is refused.
        if (e.Kind == LcEventKind.Margin && LcStore.ToDto(lc).MarginLeft < e.Amount)
            return Result.Failure("This margin is used in a retirement; cancel the retirement first.");
        var actor=_currentUser.UserId?.ToString()??_currentUser.Username;
        if (e.JournalEntryId.HasValue)
        {
            var entryId = e.JournalEntryId.Value;
            var lines = await _db.JournalEntryLines.AsNoTracking().Where(l=>l.JournalEntryId==entryId && !l.IsDeleted).ToListAsync(ct);
            // Each original line is re-posted with debit and credit swapped, so debit 100 becomes
            // credit 100. The reversal therefore nets the entry to zero on the request's date.
            try { await _accounting.PostJournalEntryAsync(companyId, request.Date.Date, JournalEntryType.Regular,
                $"Reversal: {e.Kind} on LC {lc.Number}",
                lines.Select(l=>new JournalLineRequest(l.AccountCode, l.CreditAmount, l.DebitAmount, "Cancelled: "+l.Description)).ToList(),
                e.PaymentId is null ? DRef.LetterOfCredit : DRef.SupplierPayment, e.PaymentId ?? lc.Id, lc.Number, actor, ct); }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException) { return Result.Failure(ex.Message); }
        }
        if (e.PaymentId is Guid pid)
        {
            var p = await _db.SupplierPayments.FirstOrDefaultAsync(x=>x.Id==pid, ct);
            // Supplier and bill adjustments happen only when the payment row is found. The bill
            // receives the negated amount, which backs out the recorded payment.
            if (p is not null)
            {
                p.IsDeleted=true; p.ModifiedOn=DateTime.UtcNow; p.ModifiedBy=actor;
                var supp = await _db.Suppliers.FirstOrDefaultAsync(s=>s.Id==lc.SupplierId, ct);
                supp?.AdjustBalance(e.Amount, actor);
                if (e.BillId is Guid bid) { var b = await _db.PurchaseInvoices.FirstOrDefaultAsync(x=>x.Id==bid, ct); b?.RecordPayment(-e.Amount, actor); }
            }
        }
        // The trimmed list replaces the stored JSON. The single save then commits the payment,
        // supplier, bill and LC changes together.
        events.Remove(e);
        lc.SetEvents(JsonSerializer.Serialize(events), actor);
        await _db.SaveChangesAsync(actor, ct);
        return Result.Success();
    }
}
