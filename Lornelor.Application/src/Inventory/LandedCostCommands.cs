/*
 * Defines two mediator commands that post and cancel a landed cost, each carrying approval-ticket
 * data and a posting date for the books. Both handlers first check the CanCreatePurchase
 * permission and then the current company, returning a failure at the first check that fails. They
 * then hand the real work to LandedCostWork with the user and device id. Cancelling first loads
 * the document within the company and refuses one that holds a purchase bill's own charges.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Posts a landed cost over the given purchases and returns the new landed-cost document's id.
/// </summary>
public sealed record PostLandedCostCommand(
    DateTime Date,
    IReadOnlyList<Guid> PurchaseIds,
    IReadOnlyList<LandedCharge> Charges,
    LandedSpread Spread,
    string? Notes) : IRequest<Result<Guid>>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The approval amount is the sum of each charge's Payable. When Notes is null, the description
    /// counts the charges, so three charges give "3 charge(s)".
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new ApprovalTicket(
        "landed-cost", ApprovalAction.Post, Charges.Sum(c => c.Payable),
        Notes ?? $"{Charges.Count} charge(s)", Date);

    /// <summary>
    /// Exposes the command date as the posting date required by IPostsToBooks.
    /// </summary>
    public DateTime? PostingDate => Date;
}

public sealed class PostLandedCostCommandHandler(
    IApplicationDbContext db,
    IAccountingService accounting,
    ICurrentUserService currentUser,
    IDeviceService device) : IRequestHandler<PostLandedCostCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(PostLandedCostCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanCreatePurchase", "add landed cost") is { } denied)
        {
            return Result.Failure<Guid>(denied);
        }
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<Guid>();
        }

        // Uses the user id as a string when there is one, and otherwise falls back to the
        // username.
        var user = currentUser.UserId?.ToString() ?? currentUser.Username;
        // The argument after the notes is passed as null.
        return await LandedCostWork.PostAsync(
            db, accounting, companyId, user, device.DeviceId,
            request.Date, request.PurchaseIds, request.Charges, request.Spread, request.Notes, null, ct);
    }
}

/// <summary>
/// Cancels a posted landed cost. The charges billed on a purchase bill are not cancelled here but with the bill.
/// </summary>
public sealed record CancelLandedCostCommand(Guid Id, DateTime Date) : IRequest<Result>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The ticket starts with amount 0 and an empty description because only Id is known. Lookup
    /// later reads the stored total and document number for the approval.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new ApprovalTicket(
        "landed-cost", ApprovalAction.Cancel, 0m, string.Empty, Date, Id)
    {
        Lookup = async (db, ct) =>
        {
            var facts = await db.LandedCosts.Where(l => l.Id == Id)
                .Select(l => new ApprovalFacts((decimal?)l.Total, l.DocumentNumber, (string?)null)).FirstOrDefaultAsync(ct);
            // When no landed cost matches, all facts come back null instead of a null result.
            return facts ?? new ApprovalFacts(null, null, null);
        }
    };

    public DateTime? PostingDate => Date;
}

public sealed class CancelLandedCostCommandHandler(
    IApplicationDbContext db,
    IAccountingService accounting,
    ICurrentUserService currentUser,
    IDeviceService device) : IRequestHandler<CancelLandedCostCommand, Result>
{
    public async Task<Result> Handle(CancelLandedCostCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanCreatePurchase", "cancel a landed cost") is { } denied)
        {
            return Result.Failure(denied);
        }
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany();
        }

        // Matching on company and IsDeleted means an id from another company, or a deleted
        // document, reports "not found" just like a missing one.
        var doc = await db.LandedCosts.FirstOrDefaultAsync(
            l => l.Id == request.Id && l.CompanyId == companyId && !l.IsDeleted, ct);
        if (doc is null)
        {
            return Result.Failure("Landed cost not found.");
        }
        // A bill's own charges are cancelled with the bill, not here.
        if (IsBillChargesDoc(doc))
        {
            return Result.Failure(doc.DocumentNumber + " is the charges on a purchase bill: change them on the bill (or cancel the bill).");
        }

        var user = currentUser.UserId?.ToString() ?? currentUser.Username;
        return await LandedCostWork.CancelAsync(db, accounting, companyId, doc, request.Date, user, device.DeviceId, ct);
    }

    /// <summary>The doc is a purchase bill's own billed charges (they cancel with the bill, not here).</summary>
    private static bool IsBillChargesDoc(LandedCost doc) => LandedCostWork.IsBillCharges(doc);
}
