using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Resolves what the source document behind each ledger entry looks like now.
///
/// The chart-of-account balance and daybook journal cannot answer "which vendor
/// is this charge for" or "has this journal been cancelled since it was posted".
/// Both live on the document that produced the entry. Answering it at
/// report time rather than by stamping a snapshot column means a document that is
/// edited or cancelled later shows up as it is now, which is what a corrected
/// picture of the books ought to show. A snapshot would freeze the name at post
/// time and still report the journal as live.
///
/// All batched, per "no N+1 queries": documents are grouped by type and loaded in
/// one query each, so a report does a fixed number of round trips, not one per line.
/// </summary>
public static class LedgerDocuments
{
    /// <summary>
    /// Map each id the caller carries onto the document it names.
    ///
    /// A cancelled document no longer carries its postings (cancel supersedes
    /// them) but it still knows who it was for. So cancelled documents are
    /// returned as well as live ones, flagged as such, rather than hidden
    /// behind a filter.
    /// </summary>
    public static async Task<Dictionary<Guid, LedgerDocument>> ByIdAsync(
        Common.Interfaces.IApplicationDbContext context, Guid companyId,
        IEnumerable<Guid?> ids, CancellationToken ct)
    {
        var found = new Dictionary<Guid, LedgerDocument>();
        // Null ids are dropped and duplicates merged, so each id is queried at most once.
        var left = ids.OfType<Guid>().Distinct().ToList();

        // Runs one per-type query for the ids still unresolved. TryAdd keeps the first match, so
        // the order of the steps below decides which table wins when an id appears in more than
        // one.
        async Task Step(Func<List<Guid>, IQueryable<Row>> query)
        {
            // Once every id is resolved, the remaining steps cost no round trip. With empty or
            // all-null input, no query runs at all.
            if (left.Count == 0) return;
            var rows = await query(left).ToListAsync(ct);
            foreach (var d in rows)
            {
                // An edited-and-confirmed journal is recorded as Cancelled with
                // a " (edited ..." suffix in its number: that marker is what
                // separates the version whose postings were taken out from one
                // that was cancelled on its own.
                found.TryAdd(d.Id, new LedgerDocument(
                    string.IsNullOrWhiteSpace(d.Party) ? null : d.Party.Trim(),
                    d.Cancelled,
                    d.Cancelled && d.Number.Contains(" (edited ", StringComparison.Ordinal)));
            }

            // Rebuilding the list only when something matched avoids a pass over it after an empty
            // step.
            if (rows.Count > 0)
            {
                left = left.Where(id => !found.ContainsKey(id)).ToList();
            }
        }
        // These are composed, not executed. They become subqueries inside each document query.
        // Bypassing the query filters lets a party that the filters would hide still name its old
        // documents.
        var suppliers = context.Suppliers.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.CompanyId == companyId);
        var customers = context.Customers.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.CompanyId == companyId);

        await Step(x => context.SalesInvoices.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row { Id = d.Id, Number = d.InvoiceNumber, Cancelled = d.Status == DocumentStatus.Cancelled, Party = d.CustomerName }));
        await Step(x => context.PurchaseInvoices.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id, Number = d.DocumentNumber, Cancelled = d.Status == DocumentStatus.Cancelled,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        // Party falls back from customer to supplier to employee, then to the free-text payee
        // name, so a voucher with none of the three links still shows a name.
        await Step(x => context.Vouchers.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id, Number = d.VoucherNumber, Cancelled = d.IsCancelled,
                Party = customers.Where(c => c.Id == d.CustomerId).Select(c => c.Name).FirstOrDefault()
                    ?? suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault()
                    ?? context.Employees.Where(e => e.Id == d.EmployeeId).Select(e => e.Name).FirstOrDefault()
                    ?? d.PayeeName,
            }));
        // Number and Cancelled are not projected here. A receipt therefore always reads as live
        // and never as an earlier version.
        await Step(x => context.CustomerReceipts.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id,
                Party = customers.Where(c => c.Id == d.CustomerId).Select(c => c.Name).FirstOrDefault(),
            }));
        await Step(x => context.SupplierPayments.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        await Step(x => context.GoodsReceivedNotes.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id, Number = d.DocumentNumber, Cancelled = d.Status == DocumentStatus.Cancelled,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        await Step(x => context.CustomerReturns.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id, Number = d.DocumentNumber, Cancelled = d.Status == DocumentStatus.Cancelled,
                Party = customers.Where(c => c.Id == d.CustomerId).Select(c => c.Name).FirstOrDefault(),
            }));
        await Step(x => context.SupplierReturns.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id, Number = d.DocumentNumber, Cancelled = d.Status == DocumentStatus.Cancelled,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        await Step(x => context.CustomerCreditNotes.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id,
                Party = customers.Where(c => c.Id == d.CustomerId).Select(c => c.Name).FirstOrDefault(),
            }));
        await Step(x => context.SupplierDebitNotes.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        await Step(x => context.ExchangeAdjustments.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id))
            .Select(d => new Row
            {
                Id = d.Id,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        // An asset with no supplier is not matched. Its id stays unresolved and falls through to
        // the later steps.
        await Step(x => context.FixedAssets.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id) && d.SupplierId != null)
            .Select(d => new Row
            {
                Id = d.Id,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));
        await Step(x => context.FixedAssetMaintenances.AsNoTracking()
            .Where(d => d.CompanyId == companyId && x.Contains(d.Id) && d.SupplierId != null)
            .Select(d => new Row
            {
                Id = d.Id,
                Party = suppliers.Where(s => s.Id == d.SupplierId).Select(s => s.Name).FirstOrDefault(),
            }));

        // Same contract as Step, inlined because the party comes from parsed JSON rather than the
        // query. A deleted landed cost counts as cancelled but never as an earlier version.
        if (left.Count > 0)
        {
            // Read back rather than projected in the query: a landed cost keeps its
            // charges, each with its own supplier, in a JSON column that is parsed here.
            var rows = await context.LandedCosts
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(d => d.CompanyId == companyId && left.Contains(d.Id))
                .Select(d => new { d.Id, d.DocumentNumber, d.IsDeleted, d.ChargesJson })
                .ToListAsync(ct);
            foreach (var d in rows)
            {
                // The first charge with a non-blank supplier names the party. If there is none,
                // Party is null.
                found.TryAdd(d.Id, new LedgerDocument(
                    Lornelor.Application.Features.Inventory.LandedCharges.Read(d.ChargesJson)
                        .Select(c => c.Supplier).Where(n => !string.IsNullOrWhiteSpace(n)).FirstOrDefault(),
                    d.IsDeleted,
                    false));
            }

            if (rows.Count > 0)
            {
                left = left.Where(id => !found.ContainsKey(id)).ToList();
            }
        }

        // Last resort: the entry's id may be the customer or supplier itself. Only a name is
        // returned, and it is never cancelled.
        await Step(x => customers
            .Where(c => c.CompanyId == companyId && x.Contains(c.Id))
            .Select(c => new Row { Id = c.Id, Number = "", Party = c.Name }));
        await Step(x => suppliers
            .Where(s => s.CompanyId == companyId && x.Contains(s.Id))
            .Select(s => new Row { Id = s.Id, Number = "", Party = s.Name }));

        return found;
    }

    /// <summary>
    /// Whether a report may print the other side's real name.
    ///
    /// A ledger account names vendors and customers, which is more than a
    /// limited role needs to see. Where the current role limits parties this is
    /// false; otherwise the company's ledger-names feature decides.
    ///
    /// The company options are only loaded when the role does not limit parties,
    /// so a limited report costs no query for them.
    /// </summary>
    public static async Task<bool> ShowNamesAsync(
        Common.Interfaces.IApplicationDbContext context, Guid companyId, CancellationToken ct)
    {
        // Short-circuit order matters: options are loaded only when the role does not limit
        // parties.
        return !Auth.Roles.ReportGate.LimitsParties
            && (await Company.CompanyOptions.LoadAsync(context, companyId, ct)).Features.LedgerNames;
    }

    /// <summary>
    /// A journal line's description with who it was for added, and a note
    /// where its document has since been cancelled.
    ///
    /// The description is written once at post time and never revised, so
    /// "Post invoice SI-00088" carries no client name and says nothing about
    /// a later cancellation. Naming the counterparty here, on the same line as
    /// everything else, gives the reader that identification. The " (edited "
    /// suffix already on a cancelled document's number tells an
    /// edited-and-confirmed version apart from one that was cancelled on its own.
    /// </summary>
    public static string Describe(string description, LedgerDocument? document, bool names = false)
    {
        if (document is null) return description;

        var line = description;
        // The party is skipped when the description already contains it, ignoring case. For
        // example, "Post invoice SI-00088" with party P becomes "Post invoice SI-00088 — P".
        if (names && document.Party is { } party && !line.Contains(party, StringComparison.OrdinalIgnoreCase))
            line += " — " + party;

        if (!document.Cancelled) return line;

        // Tested on the original description, so an appended party never affects the prefix match.
        var removal = description.StartsWith("Void ", StringComparison.OrdinalIgnoreCase)
            || description.StartsWith("Cancel ", StringComparison.OrdinalIgnoreCase)
            // A reversal line takes the entry out rather than restating it,
            // and the leading "Reversal" is how one is recognised.
            || description.StartsWith("Reversal ", StringComparison.OrdinalIgnoreCase);

        // Edited versions are noted whether or not the line is a removal. Only the wording
        // differs.
        if (document.EarlierVersion)
            return line + (removal
                ? " (edited: earlier version taken out)"
                : " (earlier version, edited later)");

        // A removal line for a document cancelled on its own gets no note, because the line itself
        // already records the removal. Any other line gets one: "Post invoice SI-00088 — P"
        // becomes "Post invoice SI-00088 — P (cancelled later)".
        return removal ? line : line + " (cancelled later)";
    }

    // Per-type query projections: one query yields numbers and names, where keeping
    // them in separate maps would mean two trips to the source document.
    private sealed class Row
    {
        public Guid Id { get; init; }
        /// <summary>
        /// Defaults to empty so the " (edited " check never sees null for types that don't project
        /// a number.
        /// </summary>
        public string Number { get; init; } = "";
        public bool Cancelled { get; init; }
        public string? Party { get; init; }
    }
}
