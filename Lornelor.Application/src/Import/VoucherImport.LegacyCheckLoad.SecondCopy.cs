/*
 * Pairs an import plan's voucher shapes with one company's stored numbered vouchers. Stored
 * vouchers and their detail lines are read untracked and reduced to key/amount sets through
 * Canonical. They are then grouped by kind, date and total, and vouchers listed in the plan as
 * existing are left out. Pairs receives every possible pairing, and Found keeps at most one
 * distinct voucher per shape that Same accepts.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

internal static partial class VoucherImport {

    internal sealed partial class LegacyCheck {

        /// <summary>
        /// Loads the company's numbered vouchers with their detail lines and reduces each
        /// one to its shape: kind, date, total, the cash or bank account, the customer or
        /// supplier, and every detail account with its signed amount. The import's shapes
        /// are then paired with the unclaimed vouchers of the same kind, date and total.
        /// </summary>
        internal async Task Load(Guid companyId, IApplicationDbContext db, ImportPlan plan, CancellationToken ct)
        {
            var vouchers = await db.Vouchers.AsNoTracking()
                .Where(x => x.CompanyId == companyId && x.VoucherNumber != null)
                .Select(x => new { x.Id, x.Kind, VoucherNumber = x.VoucherNumber!, x.VoucherDate, x.Amount, x.Party, x.CustomerId, x.SupplierId, x.CashBankAccountId, x.Reference })
                .ToListAsync(ct);
            var voucherIds = vouchers.Select(x => x.Id).ToList();
            // Lines come from a second query limited to these ids, and ToLookup turns them into a
            // lookup, so a voucher with no lines yields an empty sequence instead of failing.
            var lines = (await db.VoucherLines.AsNoTracking()
                .Where(l => voucherIds.Contains(l.VoucherId))
                .Select(l => new { l.VoucherId, l.AccountId, l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct))
                .ToLookup(l => l.VoucherId);
            // Vouchers already in the plan are never offered as matches.
            var claimed = new HashSet<Guid>(plan.ExistingVoucherIds);
            var candidates = vouchers.Select(h =>
            {
                var keys = new List<(string, decimal)>();
                // The total is rounded to two decimals with the default to-even rule, so 12.345
                // becomes 12.34, and groups on the same value as the import shapes.
                var total = Math.Round(h.Amount, 2);
                // Cash transfers get no bank key.
                if (h.Kind != VoucherKind.TransfertCaisse && h.CashBankAccountId is { } bank)
                    keys.Add(($"B{bank}", total));
                if (h.Kind is VoucherKind.Encaissement or VoucherKind.Decaissement)
                {
                    if (h.Party == VoucherParty.Customer)
                        keys.Add(($"C{h.CustomerId}", total));
                    else if (h.Party == VoucherParty.Supplier)
                        keys.Add(($"S{h.SupplierId}", total));
                }
                else if (h.Kind is VoucherKind.Compensation or VoucherKind.OperationDiverse)
                {
                    if (h.CustomerId is { } customer)
                        keys.Add(($"C{customer}", total));
                    if (h.SupplierId is { } supplier)
                        keys.Add(($"S{supplier}", total));
                }
                // Each line becomes an unrounded signed amount, so a 50 credit gives -50.
                keys.AddRange(lines[h.Id].Select(l => ($"A{l.AccountId}", l.DebitAmount - l.CreditAmount)));
                return new Candidate(h.Id, h.VoucherNumber, new Shape(h.Kind, h.VoucherDate.Date, total, Canonical(keys), Clean(h.Reference), h.VoucherNumber));
            }).ToList();
            var alike = candidates.ToLookup(c => (c.Shape.Kind, c.Shape.Date, c.Shape.Total));
            var shapes = plan.Shapes;
            // The same candidate can appear here beside several shapes.
            Pairs = shapes
                .SelectMany(s => alike[(s.Kind, s.Date, s.Total)].Where(c => !claimed.Contains(c.Id)).Select(c => (s, c)))
                .ToList();
            {
                var found = new List<Candidate>();
                foreach (var shape in shapes)
                {
                    // Matching is greedy in plan order, so a voucher taken by an earlier shape is
                    // unavailable to later ones.
                    var match = alike[(shape.Kind, shape.Date, shape.Total)]
                        .FirstOrDefault(c => !claimed.Contains(c.Id) && !found.Contains(c) && Same(shape, c.Shape));
                    if (match is not null)
                        found.Add(match);
                }
                Found = found;
            }
        }
    }
}
