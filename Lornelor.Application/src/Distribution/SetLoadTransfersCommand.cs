/*
 * Records the outbound and return transfer numbers on a load sheet. It checks the stock-transfer
 * permission and the company, finds the company's non-deleted sheet, and then checks that van
 * stock is switched on before saving.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

public sealed record SetLoadTransfersCommand(Guid Id, string? OutTransferNumber,
    string? BackTransferNumber) : IRequest<Result>;

public sealed class SetLoadTransfersCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SetLoadTransfersCommand, Result>
{
    public async Task<Result> Handle(SetLoadTransfersCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, nameof(ICurrentUserService.CanTransferStock), "move van stock");
        if (denied != null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var sheet = await db.LoadSheets.FirstOrDefaultAsync(
            x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
        // The sheet lookup comes before the feature check, so a missing sheet is reported first.
        if (sheet == null) return Result.Failure("Load sheet not found.");

        var off = await DistributionGuard.OffAsync(db, companyId, f => f.DistVanStock, "Van stock", ct);
        if (off != null) return Result.Failure(off);

        var userId = DistributionGuard.UserId(currentUser);
        // Both numbers are passed through as sent, with no checks here. Any non-deleted sheet can
        // be updated, whatever its status.
        sheet.SetTransfers(request.OutTransferNumber, request.BackTransferNumber, userId);
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
