using System.Globalization;
using System.Security.Cryptography;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>Shared machinery for the voucher imports.</summary>
internal static partial class VoucherImport
{
    private static async Task<List<Account>> AccountsAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        await db.Accounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId)
            .Select(a => new Account(a.Id, a.Code, a.Name, a.IsGroup, a.IsActive, a.ParentAccountId))
            .ToListAsync(ct);

    private static string? Either(RowValues v, string codeKey, string nameKey, List<Account> accounts, List<string> errors)
    {
        var code = v.Get(codeKey).Trim();
        var name = v.Get(nameKey).Trim();
        // With no code, the name is returned as given, possibly empty.
        if (code.Length == 0) return name;
        if (name.Length > 0)
        {
            var found = Find(accounts, code);
            // A name that merely repeats the code is accepted. A mismatch is recorded, but the
            // code is still returned so resolution can go on.
            if (found is not null && !string.Equals(found.Name, name, StringComparison.OrdinalIgnoreCase)
                                  && !string.Equals(found.Code, name, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Code {code} is \"{found.Name}\", not \"{name}\".");
        }
        return code;
    }

    /// <summary>
    /// A code match always wins. By name, a postable account is preferred to a group of the same
    /// name, since false sorts before true.
    /// </summary>
    private static Account? Find(List<Account> accounts, string given) =>
        accounts.FirstOrDefault(a => string.Equals(a.Code, given, StringComparison.OrdinalIgnoreCase))
        ?? accounts.Where(a => string.Equals(a.Name, given, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.IsGroup).FirstOrDefault();

    public static async Task<List<VoucherImportAccount>> PostableAccountsAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var accounts = await AccountsAsync(db, companyId, ct);
        // Codes are ordered ordinally, so "110" sorts before "1101" and "2" after both.
        return [.. accounts
            .Where(a => !a.IsGroup && a.IsActive)
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new VoucherImportAccount(a.Code, a.Name, IsCashOrBank(accounts, a)))];
    }

    /// <summary>
    /// True for a bank/cash account: one of the two default accounts (1101001,
    /// 1102001) itself, or one whose chart path runs through the 1101 or 1102
    /// group. The check walks ancestors, so an account opened more than one
    /// level under the group still counts.
    /// </summary>
    private static bool IsCashOrBank(List<Account> accounts, Account account)
    {
        var code = account.Code;
        if (code is "1101001" or "1102001") return true;

        var byId = accounts.ToDictionary(a => a.Id);
        var parentId = account.ParentId;
        // The walk stops at the root or at a parent not among this company's accounts.
        while (parentId is Guid id && byId.TryGetValue(id, out var parent))
        {
            code = parent.Code;
            if (code is "1101" or "1102") return true;
            parentId = parent.ParentId;
        }
        return false;
    }

    private static string? Fail(Result result) => result.IsFailure ? result.Error : null;

    /// <summary>
    /// The invariant culture keeps '.' as the separator whatever the server culture; 1234.5 becomes
    /// "1234.50".
    /// </summary>
    internal static string Fingerprint(DateTime date, decimal amount)
        => $"{date:yyyy-MM-dd}|{amount.ToString("0.00", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Idempotency key for a voucher: its identity plus the date and amount —
    /// those two tell a number reused for a different voucher in a later upload
    /// apart from the same voucher uploaded again.
    /// </summary>
    internal static string KeyOf(string ident, DateTime date, decimal amount)
        => ident + "|" + Fingerprint(date, amount);

    /// <summary>
    /// " V-12 " and "v-12" give the same identity.
    /// </summary>
    internal static string Ident(string prefix, string voucherNo) =>
        prefix + "|" + voucherNo.Trim().ToLowerInvariant();

    /// <summary>Previously imported vouchers for this company, keyed by voucher identity.</summary>
    internal static async Task<Dictionary<string, ImportedVoucher>> ImportedAsync(
        IApplicationDbContext db, Guid companyId, string[] prefixes, CancellationToken ct)
    {
        // Only pending approvals count, so a rejected one no longer blocks the same voucher being
        // uploaded again.
        var waiting = await db.VoucherApprovals.AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.Status == ApprovalStatus.Pending && a.ImportKey != null)
            .Select(a => new { a.Id, a.ImportKey })
            .ToListAsync(ct);
        var posted = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.ImportKey != null)
            .Select(v => new { VoucherNo = v.VoucherNumber, v.ImportKey })
            .ToListAsync(ct);

        // An import key reads prefix|identity|fingerprint.
        ImportedVoucher? Read(string importKey, string numbers, bool isWaiting)
        {
            // The split is capped at three parts so the fingerprint's own '|' stays whole:
            // "prefix|id|date|amount" gives prefix, id and "date|amount".
            var parts = importKey.Split('|', 3);
            if (parts.Length < 3 || !prefixes.Contains(parts[0])) return null;
            // The identity is lower-cased here as in Ident, so keys stamped with any casing still
            // match this run's lookup.
            return new ImportedVoucher(parts[0] + "|" + parts[1].ToLowerInvariant(), numbers, isWaiting, parts[2]);
        }

        var previous = waiting.Select(a => Read(a.ImportKey!, $"#{a.Id} (waiting)", true))
            .Concat(posted.Select(v => Read(v.ImportKey!, v.VoucherNo, false)))
            .OfType<ImportedVoucher>()
            .ToList();
        // Waiting approvals are listed before posted vouchers, so when both carry the same
        // identity the waiting one wins and the message points at Approvals. Other duplicates keep
        // the first entry found.
        return previous.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// A duplicate found before this run wrote anything, as the row outcome.
    /// The message leads with what the person needs to check and points at
    /// the fix; a voucher still waiting for approval says so and points at
    /// the approval inbox.
    /// </summary>
    internal static (bool Skip, string Message) Compare(ImportedVoucher before, DateTime date, decimal amount, string label)
    {
        // A matching date and amount means the same voucher again, so it is skipped. A different
        // fingerprint is a conflict: Skip is false and the message says it was not imported.
        if (before.Fingerprint == Fingerprint(date, amount))
            return (true, before.Waiting
                ? $"Already imported and waiting for approval ({label}, {date:dd MMM yyyy}, {amount:N2}): skipped."
                : $"Already imported as {before.Numbers} ({label}, {date:dd MMM yyyy}, {amount:N2}): skipped.");

        // A stored fingerprint that cannot be parsed is shown as raw text rather than failing the
        // row.
        var parts = before.Fingerprint.Split('|');
        var prevDate = DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd MMM yyyy") : parts[0];
        var prevAmount = decimal.TryParse(parts[^1], NumberStyles.Number, CultureInfo.InvariantCulture, out var a)
            ? a.ToString("N2") : parts[^1];
        if (before.Waiting)
            return (false,
                $"{label} was already imported and is waiting for approval, dated {prevDate} for {prevAmount}; this one is dated {date:dd MMM yyyy} for {amount:N2}. " +
                "Not imported: if it is another voucher, give it its own Voucher No in the file; " +
                "if the waiting one is wrong, reject it in Approvals and upload the file again.");
        return (false,
            $"{label} was already imported as {before.Numbers}, dated {prevDate} for {prevAmount}; this one is dated {date:dd MMM yyyy} for {amount:N2}. " +
            "Not imported: if it is another voucher, give it its own Voucher No in the file; " +
            "if the one in LORNELOR is wrong, cancel it there and upload the file again.");
    }

    /// <summary>
    /// Saves the vouchers and stamps each with the import key, or saves nothing.
    /// Without the stamp a later upload could not tell imported vouchers from
    /// vouchers entered by hand.
    /// </summary>
    internal static Task<string?> SaveMarkedAsync(ImportRunContext ctx, SaveVoucherCommand command, string importKey)
        => SaveMarkedAsync(ctx, [command], importKey);

    internal static Task<string?> SaveMarkedAsync(
        ImportRunContext ctx, IReadOnlyList<SaveVoucherCommand> commands, string importKey)
    {
        // The run commits only when the callback returns null; the first failing command's error
        // is returned and everything already sent is rolled back.
        return ctx.Db.AllOrNothingAsync<string?>(async () =>
        {
            foreach (var command in commands)
            {
                var result = await ctx.Sender.Send(command, ctx.Ct);
                if (result.IsFailure) return result.Error;
                // A voucher held for approval has no voucher row yet; its result id is looked up
                // among the approvals, and that approval is stamped instead.
                if (result.Value.PendingApproval)
                {
                    var pending = await ctx.Db.VoucherApprovals.FirstOrDefaultAsync(a => a.Id == result.Value.VoucherId, ctx.Ct);
                    if (pending is not null)
                    {
                        pending.MarkImported(importKey);
                        await ctx.Db.SaveChangesAsync(ctx.Ct);
                    }
                    continue;
                }
                var voucher = await ctx.Db.Vouchers.FirstOrDefaultAsync(v => v.Id == result.Value.VoucherId, ctx.Ct);
                if (voucher is not null)
                {
                    // The current ModifiedBy is passed back in rather than another user.
                    voucher.MarkImported(importKey, voucher.ModifiedBy);
                    await ctx.Db.SaveChangesAsync(ctx.Ct);
                }
            }
            return null;
        }, error => error is null, ctx.Ct);
    }

    internal static string UnnumberedIdent(
        string prefix, IEnumerable<string> what, DateTime date, decimal amount, Dictionary<string, int> seen)
    {
        // Long descriptions are hashed to keep the key short.
        var parts = string.Join('~', what.Select(w => w.Trim().ToLowerInvariant()));
        // Over 150 characters, the text is replaced by the first 32 hex characters of its SHA-256.
        if (parts.Length > 150)
            parts = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(parts))).Substring(0, 32);
        // The fingerprint's '|' becomes '~' so that, once KeyOf appends a fingerprint, Read still
        // sees exactly prefix, identity and fingerprint.
        var key = $"{prefix}|~{parts}~{Fingerprint(date, amount).Replace('|', '~')}";
        // Identical unnumbered vouchers in one file are counted apart: two equal rows give key#1
        // and key#2. A re-upload of the same file rebuilds the same indices and so matches both.
        var index = seen[key] = seen.GetValueOrDefault(key) + 1;
        return $"{key}#{index}";
    }

    /// <summary>
    /// What a voucher posts, summed per account: each part is the signed amount
    /// at 2dp, an account that nets to nothing is dropped, and the rest is laid
    /// out in a fixed order, so the same posting reads the same however its
    /// lines were arranged.
    /// </summary>
    private static string Canonical(IEnumerable<(string Account, decimal Signed)> parts) =>
        string.Join(';', parts.GroupBy(p => p.Account, StringComparer.Ordinal)
            .Select(g => (Account: g.Key, Signed: Math.Round(g.Sum(x => x.Signed), 2)))
            .Where(p => p.Signed != 0)
            .OrderBy(p => p.Account, StringComparer.Ordinal)
            .Select(p => $"{p.Account}={p.Signed.ToString("0.00", CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Blank or whitespace-only text becomes null, so empty and missing references compare equal.
    /// </summary>
    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>The posting of a voucher, as amounts per account; for a journal its debits minus its credits, so the debit/credit layout makes no difference.</summary>
    internal static Shape ShapeOf(SaveVoucherCommand c)
    {
        var postings = new List<(string Account, decimal Signed)>();
        var amount = Math.Round(c.Amount, 2);
        var total = amount;
        var debitsParty = false;
        switch (c.Kind)
        {
            case VoucherKind.Journal:
                // The A, B, C and S prefixes keep account ids and party ids from colliding in the
                // canonical form.
                foreach (var l in c.JournalLines ?? [])
                    postings.Add(($"A{l.AccountId}", Math.Round(l.Debit, 2) - Math.Round(l.Credit, 2)));
                // A journal's total is its debits; every other kind uses the voucher amount.
                total = (c.JournalLines ?? []).Sum(l => Math.Round(l.Debit, 2));
                break;
            case VoucherKind.Receipt:
            case VoucherKind.Payment:
                postings.Add(($"B{c.CashBankAccountId}", amount));
                if (c.Party == VoucherParty.Customer) postings.Add(($"C{c.PartyId}", amount));
                else if (c.Party == VoucherParty.Supplier) postings.Add(($"S{c.PartyId}", amount));
                else foreach (var split in c.Splits ?? []) postings.Add(($"A{split.AccountId}", (c.Kind == VoucherKind.Payment ? 1 : -1) * Math.Round(split.Amount, 2)));
                break;
            case VoucherKind.ContraTransfer:
                postings.Add(($"B{c.CashBankAccountId}", amount));
                postings.Add(($"A{c.ToAccountId}", amount));
                break;
            case VoucherKind.DebitNote:
            case VoucherKind.CreditNote:
                {
                    var customer = c.Party == VoucherParty.Customer;
                    {
                        postings.Add(($"{(customer ? 'C' : 'S')}{c.PartyId}", amount));
                    }
                    if (c.CounterPartyId is { } kin)
                    {
                        postings.Add(($"{(customer ? 'S' : 'C')}{kin}", amount));
                    }
                    debitsParty = VoucherPosting.DebitsParty(c.Kind);
                    // Split accounts take the opposite sign to the party leg when the note debits
                    // the party.
                    foreach (var split in c.Splits ?? []) postings.Add(($"A{split.AccountId}", (debitsParty ? -1 : 1) * Math.Round(split.Amount, 2)));
                    break;
                }
        }
        return new Shape(c.Kind, c.Date.Date, total, Canonical(postings), Clean(c.Reference), Clean(c.VoucherNumber));
    }

    private static Task<List<PartyRef>> PartiesAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        ReadPartiesAsync(companyId, db, ct);

    private static List<PartyRef> PartiesByCode(List<PartyRef> parties, string given) =>
        parties.Where(p => string.Equals(p.Code, given, StringComparison.OrdinalIgnoreCase)).ToList();

    private static List<PartyRef> PartiesByName(List<PartyRef> parties, string given) =>
        parties.Where(p => string.Equals(p.Name, given, StringComparison.OrdinalIgnoreCase)).ToList();
}
