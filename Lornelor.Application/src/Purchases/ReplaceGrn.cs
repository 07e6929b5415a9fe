/*
 * Replaces a posted goods-received note by cancelling it through the mediator, then sending a new
 * create command with the edited lines. The handler checks the tenant, that the note exists, that
 * there is at least one line and that the user may edit before changing anything. If the company's
 * settings reissue numbers, the new note gets its own number. Otherwise the cancelled note is
 * first renamed to a free "(edited n)" number and saved, so the create can keep the original
 * number.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
///     Edits a posted goods-received note: cancels it, then receives it again under the same number
///     unless the company's settings reissue it under a fresh one.
/// </summary>
public sealed record ReplaceGrnCommand(Guid GrnId, CreateGrnCommand Grn) : IRequest<Result<PurchaseDocumentDto>>,
    IAffectsDashboardStats, IPostsToBooks, IAllOrNothing, INeedsApproval
{
    /// <summary>
    /// Describes the edit for approval with the new lines' total, line count, date, supplier and
    /// kept number; Lookup reads the stored note's current number from the database.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        "grn", ApprovalAction.Edit, ApprovalDocuments.LinesTotal(Grn.Lines), $"{Grn.Lines.Count} line(s)",
        Grn.Date, GrnId, Grn.KeepNumber, SupplierId: Grn.SupplierId)
    {
        Lookup = async (db, ct) => new ApprovalFacts(
            Number: await db.GoodsReceivedNotes.Where(g => g.Id == GrnId).Select(g => g.DocumentNumber)
                .FirstOrDefaultAsync(ct))
    };

    public DateTime? PostingDate => Grn.Date;
}

public sealed class ReplaceGrnCommandHandler(IApplicationDbContext context, ISender mediator, ICurrentUserService currentUser)
    : IRequestHandler<ReplaceGrnCommand, Result<PurchaseDocumentDto>>
{
    public async Task<Result<PurchaseDocumentDto>> Handle(ReplaceGrnCommand request, CancellationToken ct)
    {
        // Disposed only when Handle returns, so the nested cancel and create sends run inside this
        // scope.
        using var run = VoucherApprovals.RunDocument(request);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<PurchaseDocumentDto>();
        var grn = await context.GoodsReceivedNotes.FirstOrDefaultAsync(g => g.Id == request.GrnId
            && g.CompanyId == companyId && !g.IsDeleted, ct);
        if (grn is null) return Result.Failure<PurchaseDocumentDto>("Goods received note not found.");
        if (request.Grn.Lines.Count == 0) return Result.Failure<PurchaseDocumentDto>("Add a product line.");
        var denied = EditSteps.DenyEdit(currentUser, "CanEditPurchase", "goods received notes");
        if (denied is not null) return Result.Failure<PurchaseDocumentDto>(denied);

        // Read before RenumberAsEdited, so step 3 can reuse the original number.
        var number = grn.DocumentNumber;

        // 1) Cancel the posted note.
        Result<string> cancelled;
        using (EditSteps.Run())
            cancelled = await mediator.Send(new CancelGrnCommand(grn.Id, "Edited", grn.ReceivedDate.Date), ct);
        // A failed cancel stops here, before any renumbering or re-receive.
        if (cancelled.IsFailure) return Result.Failure<PurchaseDocumentDto>(cancelled.Error);

        // 2) Free the number for the re-receive — unless the company's settings reissue it under a fresh number.
        var reissues = await EditedNumber.ReissuesAsync(context, companyId, "grn", ct);
        // On this path the cancelled note keeps its number, and the purchase order falls back to
        // the old note's when the request gives none.
        if (reissues)
            return await mediator.Send(request.Grn with
            {
                PurchaseOrderId = request.Grn.PurchaseOrderId ?? grn.PurchaseOrderId,
            }, ct);
        var editedBy = currentUser.UserId?.ToString() ?? currentUser.Username;
        // IgnoreQueryFilters makes rows hidden by global filters count as taken, so the edited
        // number is unique within the company.
        grn.RenumberAsEdited(await EditedNumber.FreeAsync(number,
            candidate => context.GoodsReceivedNotes.IgnoreQueryFilters()
                .AnyAsync(g => g.CompanyId == companyId && g.DocumentNumber == candidate, ct)), editedBy);
        // Saved before the create is sent, so the original number is already free when it is
        // reused.
        await context.SaveChangesAsync(editedBy, ct);

        // 3) Re-receive under the number on the note.
        return await mediator.Send(request.Grn with
        {
            KeepNumber = number,
            PurchaseOrderId = request.Grn.PurchaseOrderId ?? grn.PurchaseOrderId,
        }, ct);
    }
}

/// <summary>Reads whether a document's number is reissued, and finds a free edited number for a retired one.</summary>
internal static class EditedNumber
{
    public static async Task<bool> ReissuesAsync(IApplicationDbContext context, Guid companyId, string document,
        CancellationToken ct)
    {
        var settings = await context.Companies.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => c.SettingsJson).FirstOrDefaultAsync(ct);
        return Company.CompanyOptions.Parse(settings).Locks.Reissues(document);
    }

    /// <summary>
    /// Tries " (edited 1)", " (edited 2)" and so on until used reports false; it has no upper
    /// bound.
    /// </summary>
    public static async Task<string> FreeAsync(string number, Func<string, Task<bool>> used)
    {
        for (var i = 1;; i++)
        {
            var suffix = $" (edited {i})";
            // Keeps the result at 50 characters or fewer: for a 48-character number, " (edited 1)"
            // is 11 characters, so the number is cut to 39 characters and the candidate is exactly
            // 50.
            var candidate = (number.Length + suffix.Length > 50 ? number[..(50 - suffix.Length)] : number) + suffix;
            if (!await used(candidate)) return candidate;
        }
    }
}
