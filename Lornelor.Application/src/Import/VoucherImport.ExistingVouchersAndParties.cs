/*
 * Reads, for one company, the vouchers that imports have already produced and the combined
 * customer and supplier catalog. ReadExistingAsync splits each stored import key with ParseKey and
 * maps the key's identity to its fingerprint and voucher numbers. Committed vouchers are read
 * first, and pending approvals only add identities that are still absent.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

internal static partial class VoucherImport
{
    /// <summary>Vouchers already imported into the company: ImportKey → voucher
    /// numbers. Includes pending approvals.</summary>
    internal static async Task<Dictionary<string, ImportedVoucher>> ReadExistingAsync(
        Guid companyId, string[] prefixes, IApplicationDbContext db, CancellationToken ct)
    {
        // The appended bar makes a prefix match only a whole first key part, so SALES matches
        // SALES|... but not SALESX|....
        var starts = prefixes.Select(p => p + "|").ToArray();

        var committed = await db.Vouchers.AsNoTracking().Where(v =>
                v.CompanyId == companyId && !v.IsDeleted && !v.IsCancelled &&
                v.ImportKey != null)
            .Select(v => new { v.ImportKey, v.VoucherNumber })
            .ToListAsync(ct);

        // Approvals with status 0 and no document are the ones read here as pending.
        var approvals = await db.VoucherApprovals.AsNoTracking().Where(a =>
                a.CompanyId == companyId && !a.IsDeleted && a.Status == 0 &&
                a.Document == null && a.ImportKey != null)
            .Select(a => a.ImportKey)
            .ToListAsync(ct);

        var result = new Dictionary<string, ImportedVoucher>(StringComparer.Ordinal);
        // Ordinal order by voucher number decides which voucher comes first for an identity, so
        // its fingerprint is the one kept.
        foreach (var v in committed.Where(v => v.ImportKey is not null && starts.Any(s => v.ImportKey.StartsWith(s))).OrderBy(v => v.VoucherNumber, StringComparer.Ordinal))
        {
            if (ParseKey(v.ImportKey!) is not var (prefix, number))
                continue;
            // A repeated identity keeps the first fingerprint and appends its number, so V-001
            // then V-002 gives "V-001, V-002".
            result[prefix] = result.TryGetValue(prefix, out var existing)
                ? existing with { Numbers = existing.Numbers + ", " + v.VoucherNumber }
                : new ImportedVoucher(number, v.VoucherNumber, false);
        }
        foreach (var key in approvals.Where(k => k is not null && starts.Any(s => k.StartsWith(s))))
        {
            // TryAdd keeps a committed voucher over an approval with the same identity.
            if (ParseKey(key!) is var (prefix, number))
                result.TryAdd(prefix, new ImportedVoucher(number, "waiting for approval", true));
        }
        return result;
    }

    /// <summary>
    /// An import key reads prefix|identity|fingerprint: the first two parts name the voucher (the
    /// identity lower-cased, as Ident gives it) and the rest is its fingerprint. A key with fewer
    /// parts cannot be split and gives null.
    /// </summary>
    private static (string Identity, string Fingerprint)? ParseKey(string importKey)
    {
        // A split count of 3 leaves any further bars in the fingerprint, so "SALES|Inv-7|a|b"
        // gives "SALES|inv-7" and "a|b".
        var parts = importKey.Split('|', 3);
        return parts.Length < 3 ? null : (parts[0] + "|" + parts[1].ToLowerInvariant(), parts[2]);
    }

    /// <summary>Customers and suppliers in one catalog.</summary>
    private static async Task<List<PartyRef>> ReadPartiesAsync(Guid companyId, IApplicationDbContext db, CancellationToken ct)
    {
        var customers = await db.Customers.AsNoTracking().Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .Select(c => new { c.Id, c.Code, c.Name })
            .ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking().Where(s => s.CompanyId == companyId && !s.IsDeleted)
            .Select(s => new { s.Id, s.Code, s.Name })
            .ToListAsync(ct);
        // Customers come first flagged true, then suppliers flagged false, and nothing is
        // deduplicated.
        return customers.Select(c => new PartyRef(c.Id, c.Code, c.Name, true))
            .Concat(suppliers.Select(s => new PartyRef(s.Id, s.Code, s.Name, false)))
            .ToList();
    }
}
