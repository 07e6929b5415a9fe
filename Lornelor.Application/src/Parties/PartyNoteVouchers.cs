using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// The debit and credit note vouchers raised against one customer or supplier, as statement rows.
/// A debit note debits the party and a credit note credits it; where the party is the note's
/// counter party it takes the other side. Cancelled and deleted vouchers are left out.
/// </summary>
internal static class PartyNoteVouchers
{
    public sealed record NoteLine(DateTime Date, string Number, string Type, decimal Debit, decimal Credit);

    public static async Task<List<NoteLine>> ForStatementAsync(
        IApplicationDbContext db, Guid companyId, bool isCustomer, Guid partyId,
        DateTime from, DateTime to, CancellationToken ct)
    {
        var own = isCustomer ? VoucherParty.Customer : VoucherParty.Supplier;
        var other = isCustomer ? VoucherParty.Supplier : VoucherParty.Customer;

        var notes = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsDeleted && !v.IsCancelled
                && (v.Kind == VoucherKind.DebitNote || v.Kind == VoucherKind.CreditNote)
                && v.VoucherDate >= from && v.VoucherDate <= to
                && (isCustomer ? v.CustomerId == partyId : v.SupplierId == partyId)
                && (v.Party == own || v.Party == other))
            .Select(v => new { v.VoucherDate, v.VoucherNumber, v.Kind, v.Party, v.Amount })
            .ToListAsync(ct);

        return notes
            .OrderBy(n => n.VoucherDate).ThenBy(n => n.VoucherNumber, StringComparer.Ordinal)
            .Select(n =>
            {
                // The note's own party takes the side the kind gives; a counter party the other.
                var debits = VoucherPosting.DebitsParty(n.Kind) == (n.Party == own);
                return new NoteLine(n.VoucherDate, n.VoucherNumber, VoucherPosting.KindName(n.Kind),
                    debits ? n.Amount : 0m, debits ? 0m : n.Amount);
            })
            .ToList();
    }
}
