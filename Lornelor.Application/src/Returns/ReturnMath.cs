using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Returns;

// Everything around returns is arithmetic, so it lives with the code that does the arithmetic:
// proving what a source document moved, deciding what is allowed back, and numbering the paper.

internal static class ReturnMath
{
    // What the source invoice moved. Quantity already returned is summed by product rather than
    // kept per source line: two lines of the same product are interchangeable from the moment of
    // the return, and partial returns of each add up to the same stock.
    public static async Task<Result<ReturnSourceDto>> SalesSourceAsync(
        IApplicationDbContext context, Guid companyId, Guid invoiceId, CancellationToken ct)
    {
        var invoice = await context.SalesInvoices
            .Include(i => i.Lines)
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.CompanyId == companyId && !i.IsDeleted, ct);
        // The invoice also counts as not found when it belongs to another company or is
        // soft-deleted.
        if (invoice is null) return Result.Failure<ReturnSourceDto>("Invoice not found.");
        if (invoice.Status != DocumentStatus.Confirmed)
            return Result.Failure<ReturnSourceDto>($"Invoice {invoice.InvoiceNumber} is not confirmed, so nothing can be returned from it.");

        // Returns in any status other than Cancelled, drafts included, count as already returned,
        // so an unconfirmed return still holds back its quantity. Soft-deleted returns release
        // theirs.
        var returned = await context.CustomerReturnLines
            .Join(context.CustomerReturns, l => l.CustomerReturnId, r => r.Id, (l, r) => new { r, l })
            .Where(x => x.r.CompanyId == companyId && !x.r.IsDeleted
                && x.r.SalesInvoiceId == invoiceId
                && x.r.Status != DocumentStatus.Cancelled)
            .Select(x => new { x.l.ProductId, x.l.Quantity })
            .ToListAsync(ct);
        // Goods a credit note against the invoice took back are back as well.
        returned.AddRange(await context.CustomerCreditNotes
            .Where(n => n.CompanyId == companyId && n.SalesInvoiceId == invoiceId && !n.IsDeleted)
            .SelectMany(n => n.Lines.Where(l => !l.IsDeleted).Select(l => new { l.ProductId, l.Quantity }))
            .ToListAsync(ct));

        // Service lines and lines with no positive quantity never appear as returnable, so a
        // request naming only such a product fails the lookup below.
        var merchandise = invoice.Lines.Where(l => !l.IsServiceLine && l.Quantity > 0).ToList();

        var lines = merchandise
            .GroupBy(l => l.ProductId)
            .Select(g => new ReturnableLineDto(
                ProductId: g.Key,
                ProductCode: g.First().ProductCode,
                ProductName: g.First().ProductName,
                Sold: g.Sum(l => l.Quantity),
                Returned: returned.Where(r => r.ProductId == g.Key).Sum(r => r.Quantity),
                UnitPrice: g.Sum(l => l.Quantity) == 0 ? 0 : Math.Round(g.Sum(l => l.LineTotal) / g.Sum(l => l.Quantity), 4)))
            .ToList();

        // The return's tax is the sum of all four tax heads on the invoice, not the sales tax
        // alone.
        var tax = invoice.TaxAmount + invoice.FurtherTaxAmount + invoice.FedPayableAmount + invoice.AdvanceTaxAmount;

        // The rupees the basket rounded away, carried onto the return so the refund matches
        // the bill. Zero where the sale rounded some other way.
        var roundOff = invoice.RoundOffAmount != 0 && await ReturnRoundOff.TakenOnSaleAsync(context, invoiceId, ct)
            ? invoice.RoundOffAmount
            : 0;

        return Result.Success(new ReturnSourceDto(
            invoice.Id, invoice.InvoiceNumber, invoice.InvoiceDate,
            invoice.CustomerId, invoice.CustomerName,
            invoice.SubTotal, tax, invoice.TotalAmount,
            // A consumer is never scanned or loaded on, so no returnable line is a goods line;
            // the over-the-counter return applies instead.
            IsCashSale: invoice.IsCollectedOnIssue || invoice.IsPosSale,
            Lines: lines,
            RoundOff: roundOff));
    }

    // What a purchase bill brought in, less what has already gone back to the supplier.
    public static async Task<Result<ReturnSourceDto>> PurchaseSourceAsync(
        IApplicationDbContext context, Guid companyId, Guid billId, CancellationToken ct)
    {
        var bill = await context.PurchaseInvoices
            .Include(i => i.Lines)
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == billId && i.CompanyId == companyId && !i.IsDeleted, ct);
        if (bill is null) return Result.Failure<ReturnSourceDto>("Purchase bill not found.");
        if (bill.Status != DocumentStatus.Confirmed)
            return Result.Failure<ReturnSourceDto>($"Bill {bill.DocumentNumber} is cancelled, so nothing can be returned from it.");

        // If no supplier row matches, the placeholder name is used instead of failing.
        var supplierName = await context.Suppliers
            .AsNoTracking()
            .Where(s => s.Id == bill.SupplierId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct) ?? "Supplier";

        var returned = await context.SupplierReturnLines
            .Join(context.SupplierReturns, l => l.SupplierReturnId, r => r.Id, (l, r) => new { r, l })
            .Where(x => x.r.CompanyId == companyId && !x.r.IsDeleted
                && x.r.PurchaseInvoiceId == billId
                && x.r.Status != DocumentStatus.Cancelled)
            .Select(x => new { x.l.ProductId, x.l.Quantity })
            .ToListAsync(ct);
        // So are goods a debit note against the bill sent back.
        returned.AddRange(await context.SupplierDebitNotes
            .Where(n => n.CompanyId == companyId && n.PurchaseInvoiceId == billId && !n.IsDeleted)
            .SelectMany(n => n.Lines.Where(l => !l.IsDeleted).Select(l => new { l.ProductId, l.Quantity }))
            .ToListAsync(ct));

        var lines = bill.Lines
            .Where(l => l.Quantity > 0)
            .GroupBy(l => l.ProductId)
            .Select(g => new ReturnableLineDto(
                ProductId: g.Key,
                ProductCode: g.First().ProductCode,
                ProductName: g.First().ProductName,
                Sold: g.Sum(l => l.Quantity),
                Returned: returned.Where(r => r.ProductId == g.Key).Sum(r => r.Quantity),
                UnitPrice: g.Sum(l => l.Quantity) == 0 ? 0 : Math.Round(g.Sum(l => l.LineTotal) / g.Sum(l => l.Quantity), 4)))
            .ToList();

        // A return raises the payable again, so whatever the bill rounded away has to come
        // back the same way, or the credit against the supplier differs from the bill.
        var roundOff = bill.RoundOffAmount != 0 && await ReturnRoundOff.TakenOnBillAsync(context, billId, ct)
            ? bill.RoundOffAmount
            : 0;

        return Result.Success(new ReturnSourceDto(
            bill.Id, bill.DocumentNumber, bill.InvoiceDate,
            bill.SupplierId, supplierName,
            bill.SubTotal, bill.TaxAmount, bill.TotalAmount,
            false, lines, roundOff));
    }

    // Checks the rows being returned against what is still returnable. Each row is measured
    // against its own remaining quantity.
    public static (List<(ReturnableLineDto Line, decimal Qty)> Picked, string? Error) Pick(
        ReturnSourceDto source, IReadOnlyList<ReturnLineInput> requested)
    {
        var picked = new List<(ReturnableLineDto, decimal)>();
        // Rows left at zero are skipped rather than rejected. The first bad row fails the whole
        // request, with no partial list.
        foreach (var r in requested.Where(r => r.Quantity != 0))
        {
            if (r.Quantity < 0) return (null!, "Quantities can't be negative.");
            var line = source.Lines.FirstOrDefault(l => l.ProductId == r.ProductId);
            if (line is null) return (null!, "A returned item is not on the original document.");
            if (r.Quantity > line.Returnable)
                return (null!, $"Only {line.Returnable:0.##} of {line.ProductName} can still be returned.");
            picked.Add((line, r.Quantity));
        }
        // An empty request, or one where every row is zero, is an error rather than an empty
        // return.
        return picked.Count == 0 ? (null!, "Enter how many of at least one item came back.") : (picked, null);
    }

    // Numbered apart from the bills they come from, but above whatever already exists. Counting
    // checks the credit notes too because a customer return number and a customer credit note
    // number are one sequence with the same shape.
    public static async Task<string> NextNumberAsync(
        IApplicationDbContext context, Guid companyId, ReturnKind kind, CancellationToken ct)
    {
        var prefix = kind == ReturnKind.Sales ? "SR" : "PR";

        int existing;
        if (kind == ReturnKind.Sales)
        {
            // IgnoreQueryFilters makes soft-deleted returns and notes count too, so a deleted
            // document still pushes the starting number up. Only credit notes already carrying the
            // SR- prefix are counted.
            existing = await context.CustomerReturns.IgnoreQueryFilters()
                .CountAsync(r => r.CompanyId == companyId, ct)
                + await context.CustomerCreditNotes.IgnoreQueryFilters()
                    .CountAsync(n => n.CompanyId == companyId && n.DocumentNumber.StartsWith("SR-"), ct);
        }
        else
        {
            existing = await context.SupplierReturns.IgnoreQueryFilters()
                .CountAsync(r => r.CompanyId == companyId, ct);
        }

        // The count is only a starting guess, because deletions or hand-entered numbers can leave
        // gaps or collisions. The loop walks upward until it finds a number free in every table it
        // checks. For example, with 3 existing documents and SR-00004 taken, the result is
        // SR-00005.
        var candidate = existing + 1;
        while (true)
        {
            // D5 pads to five digits (4 gives "00004"). From 100000 up, the number simply grows
            // longer.
            var number = $"{prefix}-{candidate:D5}";
            var taken = kind == ReturnKind.Sales
                ? await context.CustomerReturns.IgnoreQueryFilters()
                      .AnyAsync(r => r.CompanyId == companyId && r.DocumentNumber == number, ct)
                  || await context.CustomerCreditNotes.IgnoreQueryFilters()
                      .AnyAsync(n => n.CompanyId == companyId && n.DocumentNumber == number, ct)
                : await context.SupplierReturns.IgnoreQueryFilters()
                      .AnyAsync(r => r.CompanyId == companyId && r.DocumentNumber == number, ct);
            if (!taken) return number;
            candidate++;
        }
    }
}
