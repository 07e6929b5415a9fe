using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

internal static class TillDay
{
    public static async Task<TillDayDto> ForAsync(
        IApplicationDbContext db, Guid companyId, DateTime date, CancellationToken ct)
    {
        // Days run from midnight up to, but not including, the next midnight, so a sale stamped
        // exactly at the next midnight falls on the next day.
        var day = date.Date;
        var next = day.AddDays(1);

        // POS sales that day.
        var ctx = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                        && i.IsPosSale && i.InvoiceDate >= day && i.InvoiceDate < next
                        && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => new
            {
                i.TotalAmount, i.DiscountAmount, i.TaxAmount,
                i.PosPaymentMethod, i.PosCashPaid, i.PosCardPaid, i.PosWalletPaid,
                i.CreatedBy, i.PaymentMode
            }).ToListAsync(ct);

        // Returns that day (after-sale returns count against the day's take)
        var refunds = await db.CustomerReturns.AsNoTracking()
            .Join(db.SalesInvoices.AsNoTracking(),
                  r => r.SalesInvoiceId, i => i.Id, (r, i) => new { r, i })
            .Where(x => x.r.CompanyId == companyId && !x.r.IsDeleted
                        && x.r.ReturnDate >= day && x.r.ReturnDate < next
                        && x.r.Status != DocumentStatus.Cancelled
                        && x.i.IsPosSale && x.i.PaymentMode != null)
            .Select(x => new { x.r.TotalAmount, Cash = x.i.PaymentMode == InvoicePaymentMode.Cash })
            .ToListAsync(ct);

        // Split a sale's currency per method. Mixed (split) sales carry the
        // per-method amounts directly; a single-method sale puts the whole
        // total under that method (cash when no method is recorded).
        decimal Split(decimal kept, decimal total,
            PosPaymentMethod? method, PosPaymentMethod mine, bool anyKept) =>
            anyKept ? kept : (method ?? PosPaymentMethod.Cash) == mine ? total : 0m;

        var split = ctx.Select(s =>
        {
            // Any recorded per-method amount means a split sale, and those amounts are used as
            // stored. For example, a total of 100 paid as cash 60 and card 40 gives cash 60, card
            // 40, wallet 0. With all three at zero and the method set to Card, card gets 100. A sale
            // put wholly on account (no payment mode) took nothing, so its zeros stand.
            var anyKept = s.PosCashPaid + s.PosCardPaid + s.PosWalletPaid > 0 || s.PaymentMode == null;
            return (
                Cash: Split(s.PosCashPaid, s.TotalAmount, s.PosPaymentMethod, PosPaymentMethod.Cash, anyKept),
                Card: Split(s.PosCardPaid, s.TotalAmount, s.PosPaymentMethod, PosPaymentMethod.Card, anyKept),
                Wallet: Split(s.PosWalletPaid, s.TotalAmount, s.PosPaymentMethod, PosPaymentMethod.Wallet, anyKept));
        }).ToList();

        // Sums over a day with no sales come to 0.
        var salesGross = ctx.Sum(s => s.TotalAmount);
        var discount = ctx.Sum(s => s.DiscountAmount);
        var tax = ctx.Sum(s => s.TaxAmount);

        // Per-cashier — the operator accountability view.
        var cashierIds = ctx.Select(s => s.CreatedBy).Distinct().ToList();
        // CreatedBy may hold either the user's Id as text or the username, so users are matched on
        // both.
        var users = (await db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.Username, u.FullName }).ToListAsync(ct))
            .Where(u => cashierIds.Contains(u.Id.ToString()) || cashierIds.Contains(u.Username))
            .ToList();
        string Name(string by)
        {
            var u = users.FirstOrDefault(u => u.Id.ToString() == by || u.Username == by);
            // An unmatched CreatedBy is shown as is. A blank full name falls back to the username.
            return u is null ? by : string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName;
        }

        // Grouping is by display name, so entries that resolve to the same name are merged.
        var cashiers = ctx.GroupBy(s => Name(s.CreatedBy))
            .Select(g => new TillCashierDto(
                g.Key, g.Count(), g.Sum(s => s.TotalAmount)))
            .OrderByDescending(c => c.Sales).ToList();

        // If a day was closed more than once, only the latest closing is reported. The result is
        // null when the day has no closing.
        var col = await db.TillClosings.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.BusinessDate == day)
            .OrderByDescending(c => c.ClosedAtUtc).FirstOrDefaultAsync(ct);

        return new TillDayDto(
            day, ctx.Count, salesGross, discount, tax,
            split.Sum(p => p.Cash), split.Sum(p => p.Card), split.Sum(p => p.Wallet),
            refunds.Count, refunds.Where(r => r.Cash).Sum(r => r.TotalAmount),
            cashiers,
            col is null ? null : new TillClosingDto(
                col.OpeningFloat, col.ExpectedCash, col.CountedCash, col.Difference, col.Note,
                col.ClosedBy, col.ClosedAtUtc));
    }
}
