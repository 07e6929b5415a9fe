using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

// Moves every journal line that posted to one account within a date range
// onto another, shifting the balances from the source to the target. The
// vouchers of the same range that name the source account move with it, as
// do their voucher lines on the source account.
//
// Company-scoped and recorded in the audit log.
public sealed class MoveAccountEntriesCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService user,
    IAuditService audit)
    : IRequestHandler<MoveAccountEntriesCommand, Result<int>>
{
    public async Task<Result<int>> Handle(MoveAccountEntriesCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<int>();

        var (source, target, error) = await AccountMoves.CheckAsync(
            db, user, companyId, request.FromAccountId, request.ToAccountId, request.From, request.To, ct);
        if (error is not null) return Result.Failure<int>(error);

        var by = user.UserId?.ToString() ?? user.Username;

        // The entries of the date range, and the balances they carried.
        var lines = await AccountMoves.Lines(db, companyId, source.Id, request.From, request.To).ToListAsync(ct);
        foreach (var l in lines)
        {
            l.MoveToAccount(target.Id, target.Code, target.Name, by);
            // The amounts go in swapped order on the source. A line of debit 100, credit 0 is
            // applied to the source as (0, 100) and to the target as (100, 0).
            source.ApplyBalance(l.CreditAmount, l.DebitAmount, by);
            target.ApplyBalance(l.DebitAmount, l.CreditAmount, by);
        }

        // Vouchers of the same date range that name the source account move with it.
        var first = request.From.Date;
        // The end is exclusive and one day past To, so vouchers from any time on the last day are
        // included: 1 Mar to 31 Mar gives [1 Mar, 1 Apr).
        var last = request.To.Date.AddDays(1);
        // Every voucher of the range is loaded, not just those naming the source, because their
        // ids select the lines below.
        var vouchers = await db.Vouchers
            .Where(v => v.CompanyId == companyId && !v.IsDeleted && v.VoucherDate >= first && v.VoucherDate < last)
            .ToListAsync(ct);

        foreach (var v in vouchers.Where(v => v.AccountId == source.Id))
            v.MoveAccount(target.Id, by);

        // Lines on the source account in any voucher of the range move too,
        // fetched in chunks of voucher ids.
        var ids = vouchers.Select(v => v.Id).ToList();
        // Chunks keep each Contains list, sent as an IN list, to at most 5000 ids.
        foreach (var chunk in ids.Chunk(5000))
        {
            var part = chunk.ToList();
            var its = await db.VoucherLines
                .Where(l => part.Contains(l.VoucherId) && l.AccountId == source.Id && !l.IsDeleted)
                .ToListAsync(ct);
            foreach (var l in its) l.MoveToAccount(target.Id, target.Code, target.Name);
        }

        await db.SaveChangesAsync(by, ct);
        // Written only after the save succeeds. The move listing reads this description text.
        await audit.LogAsync(
            module: "Accounting", entity: "ChartOfAccount", entityId: source.Id,
            action: AuditAction.Update,
            description: $"Moved {lines.Count} entries from {source.Code} {source.Name} to {target.Code} {target.Name}, {request.From:dd MMM yyyy} to {request.To:dd MMM yyyy}.",
            ct: ct);
        // Counts journal lines only, not vouchers or voucher lines.
        return Result.Success(lines.Count);
    }
}
