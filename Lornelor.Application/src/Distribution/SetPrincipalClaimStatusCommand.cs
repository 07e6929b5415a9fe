/*
 * Moves a principal claim between lodged, rejected, accepted and settled, soft-removes a lodged
 * claim, or records a settlement in parts. After the same permission, tenant and feature checks as
 * saving, guards block leaving a settled or part-settled claim by any route but further settling,
 * and block settling a rejected one. A settlement adds to SettledAmount up to the accepted amount.
 * It can raise a supplier debit note through the mediator, and that note's number is appended to
 * those already on the claim. Every branch but removal ends in the single save at the bottom.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Answer a claim, or settle what was accepted. Settling can cut the debit note the principal owes on it</summary>
public sealed record SetPrincipalClaimStatusCommand(
    Guid Id,
    PrincipalClaimStatus Status,
    decimal Amount = 0m,
    DateTime? Date = null,
    string? DebitNoteNumber = null,
    bool Remove = false,
    // Take this off the supplier's account instead of having it paid back
    bool AgainstAccount = false) : IRequest<Result>;

public sealed class SetPrincipalClaimStatusCommandHandler(
    IApplicationDbContext db, ICurrentUserService currentUser, ISender mediator, IDateTimeProvider clock)
    : IRequestHandler<SetPrincipalClaimStatusCommand, Result>
{
    public async Task<Result> Handle(SetPrincipalClaimStatusCommand r, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, nameof(Permissions.CanCreatePurchase), "keep principal claims");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();
        if (await DistributionGuard.OffAsync(db, companyId, f => f.DistClaims, "Principal claims", ct) is { } off)
            return Result.Failure(off);

        var claim = await db.PrincipalClaims
                        .FirstOrDefaultAsync(c => c.Id == r.Id && c.CompanyId == companyId && !c.IsDeleted, ct);
        if (claim is null) return Result.Failure("Claim not found.");

        var userId = DistributionGuard.UserId(currentUser);
        // Removal ignores the requested status and only flags the row as deleted, so later queries
        // filtering on IsDeleted no longer find it.
        if (r.Remove)
        {
            if (claim.Status != PrincipalClaimStatus.Lodged)
                return Result.Failure("Only a claim not yet answered can be removed.");

            claim.IsDeleted = true;
            claim.ModifiedOn = DateTime.UtcNow;
            claim.ModifiedBy = userId;
            await db.SaveChangesAsync(userId, ct);
            return Result.Success();
        }

        if (claim.Status == PrincipalClaimStatus.Settled && r.Status != PrincipalClaimStatus.Settled)
            return Result.Failure("This claim is settled. A debit note made for it is cancelled from Debit Notes.");

        // A part-settled claim keeps the Accepted status, so this stops it being reset to lodged,
        // rejected or re-accepted while money is already recorded against it.
        if (claim.SettledAmount > 0m && r.Status != PrincipalClaimStatus.Settled)
            return Result.Failure($"{claim.SettledAmount:N2} of this claim is settled already, so it can only be settled further.");

        if (r.Status == PrincipalClaimStatus.Settled && claim.Status == PrincipalClaimStatus.Rejected)
            return Result.Failure("This claim was rejected. Put it back to lodged first.");

        switch (r.Status)
        {
            case PrincipalClaimStatus.Lodged:
                // Both resets zero the accepted and settled amounts and clear the settlement date
                // and debit note number.
                claim.SetStatus(PrincipalClaimStatus.Lodged, 0m, 0m, null, null, userId);
                break;

            case PrincipalClaimStatus.Rejected:
                claim.SetStatus(PrincipalClaimStatus.Rejected, 0m, 0m, null, null, userId);
                break;

            case PrincipalClaimStatus.Accepted:
                // For example, a 500.00 claim can be accepted at anything from 0.01 to 500.00.
                if (r.Amount <= 0m || r.Amount > claim.Amount)
                    return Result.Failure($"The accepted amount is more than 0 and up to the {claim.Amount:N2} claimed.");

                claim.SetStatus(PrincipalClaimStatus.Accepted, Math.Round(r.Amount, 2), claim.SettledAmount, null, null, userId);
                break;

            case PrincipalClaimStatus.Settled:
                // A claim settled straight from lodged is taken as accepted in full. For example,
                // with 450 accepted and 200 settled, a request of 300 fails with 250.00 still
                // owed.
                var accepted = claim.Status == PrincipalClaimStatus.Accepted ? claim.AcceptedAmount : claim.Amount;
                if (r.Amount <= 0m || claim.SettledAmount + r.Amount > accepted)
                    return Result.Failure($"Settle more than 0 and up to the {accepted - claim.SettledAmount:N2} still owed.");

                var amount = Math.Round(r.Amount, 2);
                // Without a date, today's local date is used, with the time part dropped.
                var date = (r.Date ?? clock.LocalNow).Date;

                // making the claim a debit note is what takes it off the principal's account
                string? number = string.IsNullOrWhiteSpace(r.DebitNoteNumber) ? null : r.DebitNoteNumber.Trim();
                // When the note is created, its document number replaces any typed number. If
                // creation fails, the method returns before the claim is touched.
                if (r.AgainstAccount)
                {
                    var note = await mediator.Send(new CreateSupplierDebitNoteCommand(
                        claim.SupplierId,
                        amount,
                        date,
                        "Claim " + claim.Number + ": " + PrincipalClaims.KindName(claim.Kind),
                        Memo: claim.Description), ct);
                    if (note.IsFailure) return Result.Failure(note.Error!);

                    number = note.Value!.DocumentNumber;
                }

                // settled another part at a time, the notes cut against it go together; comma-separated,
                // and kept within the column
                if (number is not null && claim.DebitNoteNumber is { } existing
                    && !existing.Split(", ").Contains(number))
                {
                    // For example, "DN-1" with a new "DN-2" becomes "DN-1, DN-2". If the joined
                    // text would exceed 40 characters, the new number is dropped and the existing
                    // list kept.
                    var joined = existing + ", " + number;
                    number = joined.Length <= 40 ? joined : existing;
                }

                // Reaching the accepted amount marks the claim settled, otherwise it stays
                // accepted. Because the accepted amount is written back, a lodged 500.00 claim
                // settled by 200.00 becomes accepted at 500.00 with 200.00 settled.
                var settled = claim.SettledAmount + amount;
                claim.SetStatus(
                    settled >= accepted ? PrincipalClaimStatus.Settled : PrincipalClaimStatus.Accepted,
                    accepted, settled, date, number, userId);
                break;
        }

        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
