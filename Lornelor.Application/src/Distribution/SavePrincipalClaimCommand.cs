/*
 * Creates a principal claim for the current company, or edits an existing one. Permission, tenant
 * and feature checks run first, then the supplier, amount and period are validated. An edit is
 * refused once the claim has been answered. A new claim gets the next free CL number for the
 * company before the shared Update call fills in its fields.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Record what a principal owes the distributor: a monthly rebate, an incentive, an overriding commission</summary>
public sealed record SavePrincipalClaimCommand(
    Guid? Id,
    DateTime Date,
    Guid SupplierId,
    PrincipalClaimKind Kind,
    DateTime? PeriodFrom,
    DateTime? PeriodTo,
    decimal Amount,
    string? Reference,
    string? Description) : IRequest<Result<Guid>>;

/// <summary>Saving lodges the claim, and the amount claimed is the one the principal is answerable for</summary>
public sealed class SavePrincipalClaimCommandHandler(
    IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    : IRequestHandler<SavePrincipalClaimCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(SavePrincipalClaimCommand r, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, nameof(Permissions.CanCreatePurchase), "keep principal claims");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();
        if (await DistributionGuard.OffAsync(db, companyId, f => f.DistClaims, "Principal claims", ct) is { } off)
            return Result.Failure<Guid>(off);

        if (!await db.Suppliers.AnyAsync(s => s.Id == r.SupplierId && s.CompanyId == companyId && !s.IsDeleted, ct))
            return Result.Failure<Guid>("Choose the principal (supplier).");
        if (r.Amount <= 0m) return Result.Failure<Guid>("Enter the amount claimed.");
        // The period bounds are each optional, so the order is checked only when both are given;
        // equal dates pass.
        if (r.PeriodFrom is { } from && r.PeriodTo is { } to && to < from)
            return Result.Failure<Guid>("The period ends before it starts.");

        var userId = DistributionGuard.UserId(currentUser);
        PrincipalClaim claim;
        if (r.Id is { } id)
        {
            claim = await db.PrincipalClaims.FirstOrDefaultAsync(c => c.Id == id && c.CompanyId == companyId && !c.IsDeleted, ct)
                    ?? throw new EntityNotFoundException("PrincipalClaim", id);
            // Once a claim is accepted, rejected or settled, its fields are frozen here; status
            // changes go through SetPrincipalClaimStatusCommand.
            if (claim.Status != PrincipalClaimStatus.Lodged)
                return Result.Failure<Guid>("Only a claim not yet answered can be changed.");
        }
        else
        {
            // The count bypasses query filters so claims hidden by them still use up numbers. For
            // example, 12 rows give CL-00013, and if that is taken the loop steps on to CL-00014
            // and so on until a number is unused.
            var next = await db.PrincipalClaims.IgnoreQueryFilters()
                           .CountAsync(c => c.CompanyId == companyId, ct) + 1;
            var number = $"CL-{next:D5}";
            while (await db.PrincipalClaims.IgnoreQueryFilters()
                           .AnyAsync(c => c.CompanyId == companyId && c.Number == number, ct))
                number = $"CL-{++next:D5}";

            claim = new PrincipalClaim(companyId, number, device.DeviceId, userId);
            db.PrincipalClaims.Add(claim);
        }
        // Update runs for both new and edited claims. Math.Round on a decimal rounds midpoints to
        // even, so 10.125 is stored as 10.12.
        claim.Update(r.Date, r.SupplierId, r.Kind, r.PeriodFrom, r.PeriodTo, Math.Round(r.Amount, 2), r.Reference, r.Description, userId);

        await db.SaveChangesAsync(userId, ct);
        return Result.Success(claim.Id);
    }
}
