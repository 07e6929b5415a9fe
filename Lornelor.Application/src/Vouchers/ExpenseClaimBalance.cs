using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

public static class ExpenseClaimBalance
{
    // Outstanding balance of a claim: its amount minus every live voucher that
    // settles it. exceptVoucherId leaves one voucher out of that total, so a
    // voucher being checked is not counted against itself.
    public static async Task<decimal> OutstandingAsync(
        IApplicationDbContext context,
        Guid claimId,
        Guid? exceptVoucherId,
        CancellationToken cancellationToken)
    {
        var claim = await context.Vouchers.AsNoTracking()
            .Where(v => v.Id == claimId)
            .Select(v => new { v.Amount })
            .FirstOrDefaultAsync(cancellationToken);
        if (claim is null)
        {
            // A missing claim reads as nothing outstanding, the same as a fully paid one.
            return 0;
        }

        // A null exceptVoucherId leaves no voucher out, since no Id equals null. With no live
        // payments the sum is 0, so the whole amount is outstanding.
        var settled = await context.Vouchers.AsNoTracking()
            .Where(v => v.SettlesVoucherId == claimId
                && !v.IsCancelled && !v.IsDeleted
                && v.Id != exceptVoucherId)
            .SumAsync(v => v.Amount, cancellationToken);

        // Overpayment gives a negative result: a claim of 100 with payments of 60 and 50 returns
        // -10.
        return claim.Amount - settled;
    }

    // Non-null when this voucher is an expense claim that already has a live
    // payment settling it; the payment has to be cancelled first.
    //
    // Only Expense Claims are checked. Every other kind returns null.
    public static async Task<string?> PaidClaimMessageAsync(
        IApplicationDbContext context, Voucher voucher, CancellationToken cancellationToken)
    {
        if (voucher.Kind != VoucherKind.ExpenseClaim)
        {
            return null;
        }

        var payments = await context.Vouchers.AsNoTracking()
            .Where(v => v.SettlesVoucherId == voucher.Id && !v.IsCancelled && !v.IsDeleted)
            .Select(v => v.VoucherNumber)
            .ToListAsync(cancellationToken);

        return payments.Count == 0
            ? null
            : $"{voucher.VoucherNumber} has been paid ({string.Join(", ", payments)}). Cancel the payment first.";
    }
}
