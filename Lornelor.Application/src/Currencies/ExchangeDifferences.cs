using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Currencies;

/// <summary>
/// Exchange difference computation — the shared maths behind revaluing
/// foreign-currency supplier balances.
///
/// Kept as one static helper so every caller agrees on the numbers.
/// </summary>
internal static class ExchangeDifferences
{
    /// <summary>Income head credited when the rupee equivalent rises.</summary>
    public const string GainAccount = "4201099";
    /// <summary>Expense head debited when the rupee equivalent falls.</summary>
    public const string LossAccount = "6104099";
    /// <summary>
    /// Outstanding foreign-currency balance per supplier per currency as of a
    /// date, with its *carrying* (book) rupee value.
    ///
    /// Carrying = sum of the day-of-transaction rupee amounts still in the
    /// books, so booked − carrying is pure FX drift, not double counted.
    /// A cancelled voucher or a deleted document no longer carries a balance.
    ///
    /// Balances net supplier returns — a bill's open amount is its total less
    /// live returns against it — so only FX drift is revalued.
    /// </summary>
    public static async Task<List<ExchangeDifferenceRow>> ComputeAsync(
        IApplicationDbContext db, Guid companyId, DateTime asOf,
        IReadOnlyDictionary<string, decimal> rates, CancellationToken ct)
    {
        // Cut-off is midnight of the given day, so every document is compared by its date against
        // that day, inclusive.
        asOf = asOf.Date;

        // ── Live purchases billed in foreign currency ────────────────────
        var bills = await db.PurchaseInvoices.AsNoTracking()
            .Where(b => b.CompanyId == companyId && !b.IsDeleted
                        && b.Currency != null && b.ExchangeRate > 0
                        && (int)b.Status != 4 /*Cancelled*/ && b.InvoiceDate <= asOf)
            .Select(b => new { b.Id, b.SupplierId, b.Currency, b.ExchangeRate, b.TotalAmount })
            .ToListAsync(ct);

        var billIds = bills.Select(b => b.Id).ToList();

        // ── Supplier returns against those bills ─────────────────────────
        var returns = await db.SupplierReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted
                        && (int)r.Status != 4 && r.PurchaseInvoiceId != null
                        && billIds.Contains(r.PurchaseInvoiceId!.Value) && r.ReturnDate <= asOf)
            .Select(r => new { BillId = r.PurchaseInvoiceId!.Value, r.TotalAmount })
            .ToListAsync(ct);

        // ── Vouchers (payments / receipts) ───────────────────────────────
        var vouchers = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsDeleted && !v.IsCancelled
                        && v.SupplierId != null && v.Currency != null && v.ExchangeRate > 0
                        && v.VoucherDate <= asOf
                        // Payment = outgoing; Receipt = incoming.
                        && (v.Kind == VoucherKind.Payment || v.Kind == VoucherKind.Receipt))
            .Select(v => new { SupplierId = v.SupplierId!.Value, v.Currency, v.Kind,
                    v.Amount, v.ForeignAmount })
            .ToListAsync(ct);

        // ── Carrying values already revalued off the books ───────────────
        var adjustments = await db.ExchangeAdjustments.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.AdjustmentDate <= asOf)
            .Select(a => new { a.SupplierId, a.Currency, a.Amount })
            .ToListAsync(ct);

        var totals = new Dictionary<(Guid supplier, string currency), (decimal foreign, decimal rupees)>();
        void Add(Guid supplier, string currency, decimal foreign, decimal rupees)
        {
            // Currency codes are upper-cased so "usd" and "USD" share one balance and match the
            // upper-cased rate keys.
            var key = (supplier, currency.ToUpperInvariant());
            var cur = totals.GetValueOrDefault(key);
            totals[key] = (cur.foreign + foreign, cur.rupees + rupees);
        }

        var billById = bills.ToDictionary(b => b.Id);

        foreach (var b in bills)                // open purchase: + foreign + rupee
            Add(b.SupplierId, b.Currency!, b.TotalAmount / b.ExchangeRate, b.TotalAmount);

        foreach (var r in returns)              // a return nets the bill off
        {
            var bill = billById[r.BillId];
            // A return is valued at its bill's rate, not today's, so it cancels exactly the
            // carrying value it removes. The lookup always succeeds because returns were filtered
            // to these bill ids.
            Add(bill.SupplierId, bill.Currency!, -r.TotalAmount / bill.ExchangeRate, -r.TotalAmount);
        }

        foreach (var v in vouchers)             // a payment reduces the balance
        {
            // A payment lowers what is owed, and a receipt from the supplier raises it. Vouchers
            // carry both amounts, so no rate is applied here.
            var sign = v.Kind == VoucherKind.Payment ? -1 : 1;
            Add(v.SupplierId, v.Currency!, sign * v.ForeignAmount, sign * v.Amount);
        }

        // An earlier revaluation moves only the carrying value, with zero foreign amount, so drift
        // already booked is not booked again.
        foreach (var adj in adjustments)        // an earlier revaluation stands
            Add(adj.SupplierId, adj.Currency, 0m, adj.Amount);

        var ids = totals.Keys.Select(k => k.supplier).Distinct().ToList();
        var names = await db.Suppliers.AsNoTracking()
            .Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var list = new List<ExchangeDifferenceRow>();
        foreach (var ((supplier, currency), (foreign, rupees)) in totals)
        {
            // A currency with no usable rate produces no row at all, not a zero row.
            if (!rates.TryGetValue(currency, out var rate) || rate <= 0) continue;  // no fresh rate → skip

            // Rounding the foreign amount first makes the booked value equal the shown amount
            // times the rate: 1,000 at 84 is 84,000, and against a carrying value of 83,000 that
            // is a 1,000 loss on the payable.
            var foreignR = Math.Round(foreign, 2);
            var booked = Math.Round(foreignR * rate, 2);                // what should be in the books
            var diff = Math.Round(booked - rupees, 2);                  // + loss / − gain
            // Differences under one paisa are not reported.
            if (Math.Abs(diff) < 0.01m) continue;

            list.Add(new ExchangeDifferenceRow(supplier,
                names.GetValueOrDefault(supplier, "Supplier"),
                currency, foreignR, Math.Round(rupees, 2), rate, booked, diff));
        }

        return list.OrderBy(r => r.SupplierName).ThenBy(r => r.Currency).ToList();
    }

    /// <summary>
    /// Rates to revalue against — the caller's supplied rates win, and blanks
    /// fall back to the rate table stored on company options.
    /// </summary>
    public static async Task<Dictionary<string, decimal>> RatesAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyDictionary<string, decimal>? given, CancellationToken ct)
    {
        var stored = (await CompanyOptions.LoadAsync(db, companyId, ct)).Currencies ?? new List<CurrencyRate>();

        // Non-positive stored rates are dropped, and for a repeated code the first entry wins.
        var rates = stored.Where(c => c.Rate > 0)
            .GroupBy(c => c.Code.ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First().Rate, StringComparer.OrdinalIgnoreCase);

        // A supplied rate of zero or less is ignored, so the stored rate stays in force.
        if (given != null)
            foreach (var (code, rate) in given)
                if (rate > 0) rates[code.ToUpperInvariant()] = rate;

        return rates;
    }
}
