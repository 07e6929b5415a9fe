/*
 * Builds a company's profit report from three kinds of documents: sales invoice lines, customer
 * returns and customer credit notes, each turned into one fact per (document, item) and then
 * grouped into rows by item or by customer. Handle checks the tenant, the report gate for the
 * chosen view, and the customer or item that a single-entity view needs. It then runs the three
 * Add methods in turn, each appending to one shared list of facts. Returns and credit notes enter
 * with negative quantity and negative cost and put their value in Returns, so group sums net them
 * against sales. Cost columns are nulled when the gate hides costs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Roles = Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Profit by item, by customer, or for one item / one customer.
/// </summary>
public sealed class GetProfitReportQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetProfitReportQuery, Result<IReadOnlyList<ProfitRowDto>>>
{
    public async Task<Result<IReadOnlyList<ProfitRowDto>>> Handle(GetProfitReportQuery request, CancellationToken ct)
    {
        // Without a company id nothing can be scoped, so the handler stops before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ProfitRowDto>>();

        // The tuple is the gate's area key and display title for each view; any value not matched
        // above, including OneItem, falls to the item-by-customers area.
        var area = request.View switch
        {
            ProfitView.ByItem => ("ProfitByItem", "Profit by Item"),
            ProfitView.ByCustomer => ("ProfitByCustomer", "Profit by Customer"),
            ProfitView.OneCustomer => ("CustomerItems", "One Customer, All Items"),
            _ => ("ItemCustomers", "One Item, All Customers"),
        };

        // A non-null message means the current user may not see this area, and it is returned as
        // the failure text.
        var refusal = Roles.ReportGate.Refuses(area.Item1, area.Item2);
        if (refusal != null) return Result.Failure<IReadOnlyList<ProfitRowDto>>(refusal);

        // The single-entity views need their id, because that id is the only thing that narrows
        // the facts to one customer or one item.
        if (request.View == ProfitView.OneCustomer && request.CustomerId is null)
            return Result.Failure<IReadOnlyList<ProfitRowDto>>("Choose a customer.");
        if (request.View == ProfitView.OneItem && request.ProductId is null)
            return Result.Failure<IReadOnlyList<ProfitRowDto>>("Choose an item.");

        // The gate supplies the effective start date from the requested one; a null result leaves
        // the range open at the start, and .Date drops any time part.
        var f = (await Roles.ReportGate.FromAsync(db, companyId, request.FromDate, ct))?.Date;
        var t = request.ToDate?.Date;

        // One list shared by the three Add calls; their order does not matter, because rows are
        // formed only after all three have appended.
        var facts = new List<Fact>();
        await AddSalesAsync(facts, companyId, f, t, request, ct);
        await AddReturnsAsync(facts, companyId, f, t, request, ct);
        await AddCreditNotesAsync(facts, companyId, f, t, request, ct);

        var hideCost = Roles.ReportGate.HidesCosts;
        // OneCustomer groups by item (one customer's items), while OneItem and ByCustomer group by
        // customer.
        var byItem = request.View is ProfitView.ByItem or ProfitView.OneCustomer;

        // Customer codes are looked up only for customer rows; item rows take the code carried on
        // the fact.
        var codes = byItem
            ? new Dictionary<Guid, string>()
            : await db.Customers.AsNoTracking()
                .Where(c => c.CompanyId == companyId)
                .Select(c => new { c.Id, c.Code })
                .ToDictionaryAsync(c => c.Id, c => c.Code, ct);

        // The group key includes the name, so facts with the same id but different names become
        // separate rows. A blank customer name, which includes ones not found in the lookup, is
        // grouped under "Walk-in / Cash". The last-sale date considers only facts with non-zero
        // Sales, so a row made only of returns gets null. Sorting falls back to NetSales when
        // Profit is null.
        var rows = facts
            .GroupBy(f => byItem
                ? ((Guid?)f.ProductId, f.ProductName)
                : ((Guid?)f.CustomerId, string.IsNullOrWhiteSpace(f.CustomerName) ? "Walk-in / Cash" : f.CustomerName))
            .Select(g => new ProfitRowDto(
                g.Key.Item1,
                byItem
                    ? g.First().ProductCode
                    : g.Key.Item1 is { } key ? codes.GetValueOrDefault(key, "") : "",
                g.Key.Item2,
                g.Sum(f => f.Quantity),
                Math.Round(g.Sum(f => f.Sales), 2),
                Math.Round(g.Sum(f => f.Returns), 2),
                hideCost ? null : Math.Round(g.Sum(f => f.Cost), 2),
                g.Where(f => f.Sales != 0).Select(f => (DateTime?)f.Date).Max()))
            .OrderByDescending(r => r.Profit ?? r.NetSales).ThenBy(r => r.Name)
            .ToList();

        return Result.Success<IReadOnlyList<ProfitRowDto>>(rows);
    }

    /// <summary>
    /// Adds one fact per (invoice, item) for non-draft, non-cancelled, non-deleted invoices,
    /// spreading the invoice discount and the fallback cost by each item's share of SubTotal.
    /// </summary>
    private async Task AddSalesAsync(List<Fact> facts, Guid companyId, DateTime? from, DateTime? to,
        GetProfitReportQuery request, CancellationToken ct)
    {
        var sales = db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled);
        if (from.HasValue) sales = sales.Where(i => i.InvoiceDate >= from.Value);
        if (to.HasValue) sales = sales.Where(i => i.InvoiceDate <= to.Value);
        if (request.CustomerId is { } customer)
            sales = sales.Where(i => i.CustomerId == customer);

        // The product filter is applied after the join, so an invoice is kept when any of its
        // lines has the item, while SubTotal still covers the whole invoice.
        var query = db.SalesInvoiceLines.AsNoTracking()
            .Join(sales, l => l.SalesInvoiceId, i => i.Id, (l, i) => new { l, i })
            .Where(x => !x.l.IsDeleted)
            .Select(x => new
            {
                Invoice = x.i.Id, x.i.CustomerId, x.i.CustomerName, x.i.InvoiceDate,
                x.i.SubTotal, x.i.DiscountAmount, x.i.CostOfGoodsSold, x.l.ProductId,
                x.l.ProductCode, x.l.ProductName, x.l.Quantity, x.l.LineTotal,
            });

        if (request.ProductId is { } product)
            query = query.Where(l => l.ProductId == product);

        var lines = await query.ToListAsync(ct);

        // Only invoices that survived every filter are sent for costing.
        var invoices = lines.Select(l => l.Invoice).Distinct().ToList();
        var invoiceCosts = Roles.ReportGate.HidesCosts
            ? new Dictionary<(Guid, Guid), decimal>()
            : await StockReports.CostOfSalesAsync(db, companyId, invoices, ct);
        // An invoice with any costed item is treated as fully costed, so its items missing from
        // the costs get 0 rather than a share of CostOfGoodsSold.
        var costedInvoices = invoiceCosts.Keys.Select(k => k.Item1).ToHashSet();

        // An item may appear on several lines of one invoice; grouping merges them into one fact.
        foreach (var bill in lines.GroupBy(l => new { l.Invoice, l.ProductId }))
        {
            var head = bill.First();
            var lineTotals = bill.Sum(l => l.LineTotal);
            var factor = head.SubTotal == 0 ? 0 : lineTotals / head.SubTotal;
            var cost = invoiceCosts.TryGetValue((head.Invoice, head.ProductId), out var c)
                ? c
                : costedInvoices.Contains(head.Invoice) ? 0m : head.CostOfGoodsSold * factor;
            facts.Add(new Fact(
                head.CustomerId, head.CustomerName, head.ProductId, head.ProductCode, head.ProductName,
                bill.Sum(x => x.Quantity), lineTotals - head.DiscountAmount * factor, 0m, cost,
                head.InvoiceDate));
        }
    }

    /// <summary>
    /// Adds returns as facts with negative quantity and cost, and with Returns valued at the
    /// return's goods amount excluding tax and round-off.
    /// </summary>
    private async Task AddReturnsAsync(List<Fact> facts, Guid companyId, DateTime? from, DateTime? to,
        GetProfitReportQuery request, CancellationToken ct)
    {
        var returns = db.CustomerReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted
                && r.Status != DocumentStatus.Draft && r.Status != DocumentStatus.Cancelled);
        if (from.HasValue) returns = returns.Where(r => r.ReturnDate >= from.Value);
        if (to.HasValue) returns = returns.Where(r => r.ReturnDate <= to.Value);
        if (request.CustomerId is { } customer)
            returns = returns.Where(r => r.CustomerId == customer);

        var query = db.CustomerReturnLines.AsNoTracking()
            .Join(returns, l => l.CustomerReturnId, r => r.Id, (l, r) => new { l, r })
            .Where(x => !x.l.IsDeleted)
            .Select(x => new
            {
                Document = x.r.Id, x.r.CustomerId, x.r.ReturnDate,
                Goods = x.r.TotalAmount - x.r.TaxAmount - x.r.RoundOffAmount,
                x.l.ProductId, x.l.ProductCode, x.l.ProductName, x.l.Quantity, x.l.LineTotal,
            });

        if (request.ProductId is { } product)
            query = query.Where(l => l.ProductId == product);

        var lines = await query.ToListAsync(ct);
        // Without lines there is nothing to spread, so the three extra lookups are skipped.
        if (lines.Count == 0) return;

        // These totals come from all lines of each return, not just the filtered item, so amount /
        // total stays the item's true share.
        var costs = await LineTotalsAsync(lines.Select(l => l.Document).Distinct().ToList(), ct);
        var costBack = await CostBackAsync(companyId, DocumentReferenceType.CustomerReturn,
            lines.Select(l => l.Document).Distinct().ToList(), ct);
        // The return rows carry no customer name here, so names are read from the customers; an
        // unknown id yields an empty name.
        var names = await CustomerNamesAsync(companyId,
            lines.Select(l => l.CustomerId).Distinct().ToList(), ct);

        foreach (var group in lines.GroupBy(l => new { l.Document, l.ProductId }))
        {
            var head = group.First();
            var amount = group.Sum(l => l.LineTotal);
            var total = costs.GetValueOrDefault(head.Document);
            facts.Add(new Fact(
                head.CustomerId, names.GetValueOrDefault(head.CustomerId, ""),
                head.ProductId, head.ProductCode, head.ProductName,
                -group.Sum(l => l.Quantity), 0m,
                total == 0 ? amount : head.Goods * amount / total,
                -costBack.GetValueOrDefault((head.Document, head.ProductId)), head.ReturnDate));
        }
    }

    /// <summary>
    /// Adds credit notes: those with lines become negative-quantity facts per item, and those with
    /// no lines become one allowance fact carrying only a Returns value.
    /// </summary>
    private async Task AddCreditNotesAsync(List<Fact> facts, Guid companyId, DateTime? from, DateTime? to,
        GetProfitReportQuery request, CancellationToken ct)
    {
        var notes = db.CustomerCreditNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted);
        if (from.HasValue) notes = notes.Where(n => n.CreditDate >= from.Value);
        if (to.HasValue) notes = notes.Where(n => n.CreditDate <= to.Value);
        if (request.CustomerId is { } customer)
            notes = notes.Where(n => n.CustomerId == customer);

        var docs = await notes.Select(n => new { n.Id, n.CustomerId, n.SubTotal, n.CreditDate }).ToListAsync(ct);
        // With no notes, the line, cost and name queries are skipped.
        if (docs.Count == 0) return;

        // An allowance with a named item is a product return wearing another
        // hat - it puts the item back. One with no item at all was just a
        // discount, and stays at zero cost and zero quantity.
        var ids = docs.Select(n => n.Id).ToList();
        var lines = new List<(Guid Doc, Guid ProductId, string ProductCode, string ProductName,
            decimal Quantity, decimal LineTotal)>();
        // Ids go in chunks of 2000, so each Contains list sent to the database holds at most that
        // many values.
        foreach (var part in ids.Chunk(2000))
        {
            var list = part.ToList();
            var found = await db.CustomerCreditNoteLines.AsNoTracking()
                .Where(l => !l.IsDeleted && list.Contains(l.CustomerCreditNoteId))
                .Select(l => new
                {
                    l.CustomerCreditNoteId, l.ProductId, l.ProductCode, l.ProductName,
                    l.Quantity, l.LineTotal,
                })
                .ToListAsync(ct);
            lines.AddRange(found.Select(l => (
                l.CustomerCreditNoteId, l.ProductId, l.ProductCode, l.ProductName,
                l.Quantity, l.LineTotal)));
        }
        var costBack = await CostBackAsync(companyId, DocumentReferenceType.CreditNote,
            ids, ct);

        // One lookup for the run, not one per note.
        var names = await CustomerNamesAsync(companyId,
            docs.Select(n => n.CustomerId).Distinct().ToList(), ct);
        // Grouping lines by note in memory lets each note find its lines without another query.
        var byDoc = lines.ToLookup(l => l.Doc);
        foreach (var doc in docs)
        {
            var name = names.GetValueOrDefault(doc.CustomerId, "");
            var credited = byDoc[doc.Id].ToList();
            if (credited.Count == 0)
            {
                // An allowance has no item, so it cannot belong to a single-item report and is
                // left out when an item filter is set.
                if (request.ProductId == null)
                    facts.Add(new Fact(doc.CustomerId, name, null, "", "(Allowance, no item)", 0m, 0m,
                        doc.SubTotal, 0m, doc.CreditDate));
                continue;
            }
            // The worth is taken over all of the note's lines before any item is skipped, so the
            // filter does not change each item's share.
            var worth = credited.Sum(l => l.LineTotal);
            foreach (var l in credited.GroupBy(l => l.ProductId))
            {
                if (request.ProductId != null && l.Key != request.ProductId) continue;
                var amount = l.Sum(x => x.LineTotal);
                var head = l.First();
                facts.Add(new Fact(
                    doc.CustomerId, name, l.Key, head.ProductCode, head.ProductName,
                    -l.Sum(x => x.Quantity), 0m, worth == 0 ? amount : doc.SubTotal * amount / worth,
                    -costBack.GetValueOrDefault((doc.Id, l.Key)), doc.CreditDate));
            }
        }
    }

    /// <summary>The goods total of each return, summed from its lines.</summary>
    private async Task<Dictionary<Guid, decimal>> LineTotalsAsync(List<Guid> returns, CancellationToken ct)
    {
        // Returns whose lines are all deleted get no entry, and callers read that as 0.
        var costs = new Dictionary<Guid, decimal>();
        foreach (var part in returns.Chunk(2000))
        {
            var list = part.ToList();
            var found = await db.CustomerReturnLines.AsNoTracking()
                .Where(l => !l.IsDeleted && list.Contains(l.CustomerReturnId))
                .GroupBy(l => l.CustomerReturnId)
                .Select(g => new { Key = g.Key, Total = g.Sum(l => l.LineTotal) })
                .ToListAsync(ct);
            foreach (var c in found) costs[c.Key] = c.Total;
        }
        return costs;
    }

    /// <summary>
    /// What each item of a document came back at, read from the stock ledger
    /// entries the document posted: Quantity * UnitCost summed per
    /// (document, item). Empty when costs are hidden.
    /// </summary>
    private async Task<Dictionary<(Guid, Guid), decimal>> CostBackAsync(
        Guid companyId, DocumentReferenceType type, List<Guid> documents, CancellationToken ct)
    {
        var costs = new Dictionary<(Guid, Guid), decimal>();
        // Callers still get an empty dictionary, so every GetValueOrDefault lookup gives 0 cost.
        if (Roles.ReportGate.HidesCosts) return costs;

        foreach (var chunk in documents.Chunk(2000))
        {
            var part = chunk.ToList();
            // Entries without a ReferenceId cannot be matched to a document and are excluded; the
            // summing is done in the database per (document, item).
            var rows = await db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.CompanyId == companyId
                    && e.ReferenceType == type
                    && e.ReferenceId != null
                    && part.Contains(e.ReferenceId.Value))
                .GroupBy(e => new { Document = e.ReferenceId!.Value, e.ProductId })
                .Select(g => new
                {
                    Document = g.Key.Document,
                    ProductId = g.Key.ProductId,
                    Cost = g.Sum(e => e.Quantity * e.UnitCost),
                })
                .ToListAsync(ct);

            foreach (var r in rows)
                costs[(r.Document, r.ProductId)] = r.Cost;
        }
        return costs;
    }

    /// <summary>
    /// Filtering by company as well as id means ids from another company get no entry and resolve
    /// to an empty name.
    /// </summary>
    private async Task<Dictionary<Guid, string>> CustomerNamesAsync(Guid companyId, List<Guid> ids,
        CancellationToken ct) =>
        await db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

    /// <summary>
    /// Quantity is net: positive for sales, negative for returns and credited items. Sales comes
    /// only from invoices, Returns holds positive returned value, and Cost is negated for goods
    /// coming back, so a plain Sum over a group nets everything.
    /// </summary>
    private sealed record Fact(
        Guid? CustomerId, string CustomerName, Guid? ProductId, string ProductCode, string ProductName,
        decimal Quantity, decimal Sales, decimal Returns, decimal Cost, DateTime Date);
}
