using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Turning a company's old paper onto the books — the Hesabin file and a
/// Quevos export.
///
/// What cannot honestly be decided is not invented: a voucher that the book
/// already holds under the same number but that says a different thing is
/// <em>waited</em>, and saves without posting until it is decided.
///
/// And an import that has been run before is refused rather than repeated —
/// because running the same file twice should not post its vouchers twice.
/// </summary>
internal static partial class VoucherImport
{
    /// <summary>
    /// The company's chart, by code, as it stood when the import began — the
    /// old book is moved into the plan that is already there, in the numbers
    /// that are already given, not numbered afresh.
    /// </summary>
    private sealed record Account(Guid Id, string Code, string Name, bool IsGroup, bool IsActive, Guid? ParentId);

    /// <summary>
    /// The part of a voucher that can be compared: its kind, date and total,
    /// its lines as one fingerprint, its reference and its number.
    /// </summary>
    internal sealed record Shape(VoucherKind Kind, DateTime Date, decimal Total, string Lines, string? Reference, string? Number);

    /// <summary>
    /// A voucher the book already holds: the fingerprint of its lines, its
    /// numbers, and whether it waits.
    /// </summary>
    internal sealed record ImportedVoucher(string Fingerprint, string Numbers, bool Waiting = false)
    {
        /// <summary>With the voucher's identity (prefix|number) it is filed under.</summary>
        public ImportedVoucher(string key, string numbers, bool waiting, string fingerprint)
            : this(fingerprint, numbers, waiting) => Key = key;

        /// <summary>The voucher's identity, prefix|number; empty when it was not read from a key.</summary>
        public string Key { get; init; } = string.Empty;
    }

    internal sealed partial class LegacyCheck
    {
        readonly List<Pending> _pending = [];

        /// <summary>
        /// One voucher — its rows, the head among them where its number is to be
        /// checked, and the shape the rows make (one each for a Quevos voucher;
        /// two for a waited Hesabin instalment pair, of which either is enough).
        /// What the book already holds is looked up only when the header is
        /// written, because interleaving stream reads and transaction writes on
        /// one connection is the exact pattern the provider refuses.
        /// </summary>
        public void Add(IReadOnlyList<PlannedRow> rows, PlannedRow head,
            IReadOnlyList<SaveVoucherCommand> commands, string key)
        {
            // Shapes are taken when the voucher is added; the book is not read until ResolveAsync.
            _pending.Add(new Pending(rows, head, commands.Select(ShapeOf).ToList(), key));
        }

        /// <summary>One row that is one voucher on its own.</summary>
        public void Add(PlannedRow row, PlannedRow head, SaveVoucherCommand command, string key)
            => Add([row], head, [command], key);

        /// <summary>
        /// The book holds a voucher of the same number, kind, date and total —
        /// but not this one. Its total must then at least agree, and the
        /// voucher is waited for it instead of posted over it.
        /// </summary>
        public async Task ResolveAsync(IApplicationDbContext db, Guid companyId,
            ImportPlan plan, CancellationToken ct)
        {
            // Returning here also keeps Min and Max from running on an empty list.
            if (_pending.Count == 0) return;

            // The kinds, dates and totals are the first narrowing: the book's
            // vouchers must fall within them before the lines are fetched —
            // one of these queries for a thousand screens, not a thousand more.
            List<Shape> shapes = [.. _pending.SelectMany(p => p.Shapes)];
            List<VoucherKind> kinds = [.. shapes.Select(s => s.Kind).Distinct()];
            DateTime from = shapes.Min(s => s.Date), to = shapes.Max(s => s.Date);
            List<decimal> totals = [.. shapes.Select(s => s.Total).Distinct()];
            // Oldest first, so the first candidate in a group is always the earliest saved.
            var heads = await (from h in db.Vouchers
                               where h.CompanyId == companyId && !h.IsDeleted && kinds.Contains(h.Kind)
                               && h.VoucherDate >= @from && h.VoucherDate <= to && totals.Contains(h.Amount)
                               orderby h.CreatedOn
                               select new { h.Id, h.Kind, Number = h.VoucherNumber, Date = h.VoucherDate, Total = h.Amount, h.Reference,
                                   h.Party, h.CustomerId, h.SupplierId, h.CashBankAccountId, h.AccountId, h.ImportKey })
                .ToListAsync(ct);
            if (heads.Count == 0) return;

            List<Guid> ids = [.. heads.Select(h => h.Id)];
            var lines = (await (from l in db.VoucherLines
                                where ids.Contains(l.VoucherId) && l.AccountId != null && !l.IsDeleted
                                select new { l.VoucherId, l.AccountId, l.DebitAmount, l.CreditAmount })
                    .ToListAsync(ct))
                .ToLookup(l => l.VoucherId);

            // Each saved voucher is reduced to the parts ShapeOf takes from a command: the cash or
            // bank account, the customer or supplier, and each detail account with its net amount,
            // debit minus credit (debit 100 gives 100, credit 40 gives -40).
            List<Candidate> candidates = [.. heads.Select(h =>
            {
                var keys = new List<(string, decimal)>();
                var total = Math.Round(h.Total, 2);
                if (h.Kind is VoucherKind.Receipt or VoucherKind.Payment or VoucherKind.ContraTransfer && h.CashBankAccountId is { } bank)
                    keys.Add(($"B{bank}", total));
                if (h.Kind == VoucherKind.ContraTransfer && h.AccountId is { } toAccount)
                    keys.Add(($"A{toAccount}", total));
                if (h.Kind is VoucherKind.Receipt or VoucherKind.Payment or VoucherKind.DebitNote or VoucherKind.CreditNote)
                {
                    if (h.Party == VoucherParty.Customer && h.CustomerId is { } customer) keys.Add(($"C{customer}", total));
                    if (h.Party == VoucherParty.Supplier && h.SupplierId is { } supplier) keys.Add(($"S{supplier}", total));
                    // A note's counter party is stored in the other party slot.
                    if (h.Kind is VoucherKind.DebitNote or VoucherKind.CreditNote)
                    {
                        if (h.Party == VoucherParty.Customer && h.SupplierId is { } kinS) keys.Add(($"S{kinS}", total));
                        if (h.Party == VoucherParty.Supplier && h.CustomerId is { } kinC) keys.Add(($"C{kinC}", total));
                    }
                }
                if (h.Kind is VoucherKind.Journal or VoucherKind.Receipt or VoucherKind.Payment or VoucherKind.DebitNote or VoucherKind.CreditNote)
                    keys.AddRange(lines[h.Id].Select(l => ($"A{l.AccountId}", l.DebitAmount - l.CreditAmount)));
                return new Candidate(h.Id, h.Number,
                    new Shape(h.Kind, h.Date.Date, h.Total, Canonical(keys), Clean(h.Reference), h.Number));
            })];
            // The query bounds kinds, dates and totals separately, so it can return combinations
            // no shape has; this lookup narrows to the exact triple.
            var byTotal = candidates.ToLookup(c => (c.Shape.Kind, c.Shape.Date, c.Shape.Total));

            // One voucher of the book answers for one screen only: once it has
            // been taken, it is not compared again.
            var claimed = new HashSet<Guid>();
            // Only a voucher no import has stamped yet can be this one, imported before LORNELOR kept keys or made by hand.
            var unstamped = heads.Where(h => h.ImportKey == null).Select(h => h.Id).ToHashSet();

            foreach (Pending p in _pending)
            {
                List<(Shape s, Candidate c)> kept = [];
                List<Candidate> found = [];
                foreach (Shape s in p.Shapes)
                {
                    // A shape none of whose vouchers the book has is new, and
                    // will be saved.
                    List<Candidate> same = [.. byTotal[(s.Kind, s.Date, s.Total)].Where(c =>
                        claimed.Contains(c.Id) == false
                        && (s.Number is not { } n || string.Equals(n, c.Number, StringComparison.OrdinalIgnoreCase)))];
                    if (same.Count == 0) continue;

                    // An exact match means the book already holds this voucher; it is claimed and
                    // nothing waits, so it is not posted twice.
                    Candidate? match = same.FirstOrDefault(c => Same(s, c.Shape));
                    if (match is not null) { claimed.Add(match.Id); if (unstamped.Contains(match.Id)) found.Add(match); continue; }

                    // With no exact match, the oldest unclaimed candidate (heads are ordered by
                    // CreatedAt) stands against this shape and is claimed, so no second shape can
                    // be waited against the same saved voucher.
                    Candidate taken = same[0];
                    claimed.Add(taken.Id);
                    kept.Add((s, taken));
                }
                if (found.Count == p.Shapes.Count)
                {
                    // Skipped, and the voucher in the book takes this import's key.
                    foreach (Candidate m in found) plan.Stamps[m.Id] = p.Key;
                    foreach (var row in p.Rows) { row.Run = null; row.Status = ImportRowStatus.Skip; row.Message = $"Already in LORNELOR as {string.Join(", ", found.Select(m => m.Number))}: skipped."; }
                    continue;
                }
                if (kept.Count == 0) continue;

                List<string> formal = [.. kept.Select(n => n.Item2.Number)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)];
                // The key names the book's numbers where it has any: saved numbers A1 and b2 give
                // "the key 'A1' and 'b2' it also gives"; otherwise the key given to Add stands.
                string key = formal.Count == 0 ? p.Key
                    : "the key " + string.Join(" and ", formal
                        .Select(n => $"'{n.Trim()}'"))
                        + " it also gives";

                foreach ((Shape s, Candidate c) in kept)
                    // Without a number of its own, one of the same kind, date and total is asked about, not held.
                    if (s.Number is null) p.Head.LookAlike = $"{s.Kind.ToString().ToLower()} voucher of {s.Date:dd MMM yyyy} for {s.Total:N2}, like {c.Number}";
                    else Waiting(p, rows => s.Kind.ToString().ToLower() + " voucher " + CarrierNumber(s),
                        kept.Count == 1, $"A {s.Kind.ToString().ToLower()} voucher called {Quote(key)} — " +
                        "the same key this file gives one further up — is in the book, but it " +
                        $"says a different thing: {Difference(s, c.Shape)}. Two screens cannot be posted " +
                        "under one number, and so this one waits: confirm what is written " +
                        "against the book, and give it the number when it is. It has not updated " +
                        "the job this import informed.");
            }
        }

        /// <summary>
        /// Lines must agree exactly, but a reference or number the import lacks agrees with
        /// whatever the book holds.
        /// </summary>
        static bool Same(Shape s, Shape saved)
            => s.Lines == saved.Lines
                && (s.Reference is null || string.Equals(s.Reference, saved.Reference, StringComparison.OrdinalIgnoreCase))
                && (s.Number is null || string.Equals(s.Number, saved.Number, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The first difference found is named: lines before reference, and the number only when
        /// both of those agree.
        /// </summary>
        static string Difference(Shape s, Shape saved)
            => s.Lines != saved.Lines ? "other accounts or amounts"
                : s.Reference is not null && !string.Equals(s.Reference, saved.Reference, StringComparison.OrdinalIgnoreCase) ? "another reference"
                : "another voucher number";

        /// <summary>
        /// Holds one voucher of the file back: its rows are not saved, the head row carries the
        /// message, and every other row points at the head. Where the voucher had two shapes and
        /// only one of them is in the book (<paramref name="onlyShape"/> false), the rows still wait.
        /// </summary>
        static void Waiting(Pending p, Func<IReadOnlyList<PlannedRow>, string> label, bool onlyShape, string message)
        {
            foreach (var row in p.Rows)
            {
                row.Run = null;
                row.AfterSave = null;
                row.Status = ImportRowStatus.Error;
                row.Message = ReferenceEquals(row, p.Head) || p.Rows.Count == 1
                    ? message
                    : $"Waits with row {p.Head.RowNumber}: the {label(p.Rows)} is held back{(onlyShape ? "" : " in part")}.";
            }
        }

        /// <summary>A key as it is shown in a message: in quotes, unless it already reads as a phrase.</summary>
        static string Quote(string key) => key.StartsWith("the key ", StringComparison.Ordinal) ? key : $"'{key}'";

        /// <summary>The number a voucher carries, or its date and total when it has none.</summary>
        static string CarrierNumber(Shape s) => s.Number is { Length: > 0 } n ? n : $"of {s.Date:dd MMM yyyy} for {s.Total:N2}";

        private sealed record Pending(IReadOnlyList<PlannedRow> Rows, PlannedRow Head,
            IReadOnlyList<Shape> Shapes, string Key);

        private sealed record Candidate(Guid Id, string Number, Shape Shape);
    }
}
