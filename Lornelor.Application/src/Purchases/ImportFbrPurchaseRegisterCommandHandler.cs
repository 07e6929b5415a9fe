/*
 * Reads FBR purchase-register rows into purchase bills for the current company. Rows are grouped
 * by the seller registration number reduced to digits and by the trimmed, upper-cased invoice
 * number. Each group is checked row by row against suppliers and products that are loaded once at
 * the start. A group with any problem is reported in full and skipped. A group whose supplier
 * already has a live bill with that number is counted as already imported, and the rest go to
 * CreatePurchaseInvoiceCommand through the mediator. The totals and every problem come back
 * together in one success result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Turns the rows of FBR's purchase register (Annexure-A) into purchase bills: one bill per
/// seller registration number and invoice number, through the standard purchase-bill save. A row
/// that can't be read, or whose seller or item isn't known, is reported and keeps its whole
/// invoice out; an invoice the supplier already has a bill for is counted, not saved again.
/// </summary>
public sealed class ImportFbrPurchaseRegisterCommandHandler(
    IApplicationDbContext context, ISender mediator, ICurrentUserService currentUser)
    : IRequestHandler<ImportFbrPurchaseRegisterCommand, Result<FbrPurchaseImportResult>>
{
    /// <summary>
    /// Fails only for a denied permission, a missing company or an empty register; any trouble with
    /// a row or an invoice goes into the result's problem list instead.
    /// </summary>
    public async Task<Result<FbrPurchaseImportResult>> Handle(
        ImportFbrPurchaseRegisterCommand request, CancellationToken ct)
    {
        // Checked first, before the company or the rows are looked at.
        if (PermissionGuard.Deny(currentUser, "CanCreatePurchase", "import the FBR purchase register") is { } denied)
            return Result.Failure<FbrPurchaseImportResult>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<FbrPurchaseImportResult>();

        // A null list and an empty list both stop here.
        if (request.Rows is not { Count: > 0 })
            return Result.Failure<FbrPurchaseImportResult>("The register has no rows to import.");

        // Suppliers and products are read once and untracked, so all matching below runs in memory
        // against these lists.
        var suppliers = await context.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted)
            .Select(s => new { s.Id, s.Name, s.NTNCNIC, s.SalesTaxRegistrationNo, s.Cnic })
            .ToListAsync(ct);
        var products = await context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted)
            .Select(p => new { p.Id, p.Name, p.HsCode, p.IsService })
            .ToListAsync(ct);

        var problems = new List<FbrRowProblem>();
        var invoicesCreated = 0;
        var rowsImported = 0;
        // Counts the rows, not the invoices, of bills that were already saved.
        var alreadyImported = 0;

        // One bill per seller and invoice number; rows keep their order within the bill.
        var invoices = request.Rows
            .GroupBy(r => (Seller: Digits(r.SellerRegNo), Number: (r.InvoiceNo ?? "").Trim().ToUpperInvariant()))
            .ToList();

        foreach (var invoice in invoices)
        {
            var rows = invoice.OrderBy(r => r.RowNumber).ToList();
            var rowProblems = new List<FbrRowProblem>();
            // The invoice number keeps the first row's case, and the bill and the already-imported
            // check both use it.
            var number = rows[0].InvoiceNo?.Trim();
            // Any row without a date adds a problem below, so by the time a bill is saved every
            // row has a date and this is the first row's.
            var date = rows.Select(r => r.InvoiceDate).FirstOrDefault(d => d.HasValue);

            // The seller is matched on any of its registration numbers, digits only, so
            // "1234567-8" and "12345678" are the same NTN.
            var seller = invoice.Key.Seller;
            // An empty key skips the lookup, because Digits of a supplier's missing number is also
            // empty and would match it.
            var supplier = seller.Length == 0
                ? null
                : suppliers.FirstOrDefault(s =>
                    Digits(s.NTNCNIC) == seller || Digits(s.SalesTaxRegistrationNo) == seller || Digits(s.Cnic) == seller);

            var lines = new List<DocumentLineInput>();
            foreach (var row in rows)
            {
                // before marks where this row's problems start, so the test at the end of the loop
                // can tell whether this row failed.
                var before = rowProblems.Count;
                if (string.IsNullOrWhiteSpace(row.InvoiceNo))
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [], "The invoice number is missing."));
                if (row.InvoiceDate is null)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [], "The invoice date is missing."));
                // Seller problems repeat on each row, because the whole group shares the seller.
                if (seller.Length == 0)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [FbrRegisterColumns.SellerRegNo],
                        "The seller's registration number is missing."));
                else if (supplier is null)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [FbrRegisterColumns.SellerRegNo],
                        $"No supplier has the registration number {row.SellerRegNo?.Trim()}{(string.IsNullOrWhiteSpace(row.SellerName) ? "" : $" ({row.SellerName.Trim()})")}: add it to the supplier first."));
                // The quantity must be positive because the unit price below divides by it.
                if (row.Quantity <= 0)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [], "The quantity must be more than zero."));
                if (row.ValueExclTax < 0)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [], "The value can't be negative."));
                if (row.SalesTax < 0)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [FbrRegisterColumns.SalesTax],
                        "The sales tax can't be negative."));
                if (row.FurtherTax < 0)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [], "The further tax can't be negative."));

                // The item: by its name first, else by its HS code when only one item carries it.
                var description = row.Description?.Trim();
                var hsCode = row.HsCode?.Trim();
                // The item's name is trimmed and compared without regard to case; the first match
                // wins.
                var product = string.IsNullOrEmpty(description)
                    ? null
                    : products.FirstOrDefault(p => string.Equals(p.Name.Trim(), description, StringComparison.OrdinalIgnoreCase));
                if (product is null && !string.IsNullOrEmpty(hsCode))
                {
                    // Take(2) is enough to tell one match from several; an HS code shared by two
                    // items matches nothing, so the row is reported.
                    var byHs = products.Where(p => string.Equals(p.HsCode, hsCode, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
                    if (byHs.Count == 1) product = byHs[0];
                }
                if (product is null)
                    rowProblems.Add(new FbrRowProblem(row.RowNumber, [FbrRegisterColumns.Description, FbrRegisterColumns.HsCode],
                        $"No item matches \"{description}\"{(string.IsNullOrEmpty(hsCode) ? "" : $" (HS code {hsCode})")}."));

                // The product test repeats what the problem count already shows; it keeps product
                // known non-null for the line below.
                if (rowProblems.Count > before || product is null) continue;

                // The register gives a value for the whole row, so the unit price is value over
                // quantity to four places: 1000 for 3 units gives 333.3333. Blank text fields
                // become null, and an MRP not above zero becomes null.
                lines.Add(new DocumentLineInput(
                    product.Id,
                    row.Quantity,
                    Math.Round(row.ValueExclTax / row.Quantity, 4),
                    UnitOfMeasure: string.IsNullOrWhiteSpace(row.Uom) ? null : row.Uom.Trim(),
                    SroScheduleNo: string.IsNullOrWhiteSpace(row.SroNo) ? null : row.SroNo.Trim(),
                    SroItemSerialNo: string.IsNullOrWhiteSpace(row.ItemSrNo) ? null : row.ItemSrNo.Trim(),
                    RetailPrice: row.Mrp > 0 ? row.Mrp : null,
                    LineDescription: description));
            }

            if (rowProblems.Count > 0)
            {
                problems.AddRange(rowProblems);
                // The invoice's other rows wait with it: a bill is saved whole or not at all.
                var bad = rowProblems.Select(p => p.RowNumber).ToHashSet();
                // Rows without a problem of their own get a note that the invoice was held back,
                // so every row of the group appears in the report.
                problems.AddRange(rows.Where(r => !bad.Contains(r.RowNumber)).Select(r => new FbrRowProblem(
                    r.RowNumber, [], $"Invoice {number} was not imported: another of its rows has a problem.")));
                continue;
            }

            // Already imported: the supplier has a live bill carrying this invoice number.
            var exists = await context.PurchaseInvoices.AsNoTracking().AnyAsync(i =>
                i.CompanyId == companyId && !i.IsDeleted && i.SupplierId == supplier!.Id &&
                i.Status != DocumentStatus.Cancelled &&
                (i.SupplierFbrInvoiceNumber == number || i.SupplierBillNumber == number), ct);
            // An existing bill means these rows were imported before, so they are counted and not
            // saved again.
            if (exists)
            {
                alreadyImported += rows.Count;
                continue;
            }

            var furtherTax = rows.Sum(r => r.FurtherTax);
            // supplier and date are non-null here, because a missing one would have put a problem
            // on every row and skipped the invoice. Sales tax is summed into TaxAmount, and
            // further tax goes into Extras only when its sum is above zero.
            var saved = await mediator.Send(new CreatePurchaseInvoiceCommand(
                supplier!.Id,
                lines,
                TaxAmount: rows.Sum(r => r.SalesTax),
                Date: date!.Value.Date,
                SupplierBillNumber: number,
                Notes: "Imported from the FBR purchase register",
                SupplierFbrInvoiceNumber: number,
                Extras: furtherTax > 0 ? new PurchaseBillExtras(FurtherTax: furtherTax) : null), ct);

            // A failed save is reported on each row of the invoice with the save's own error, and
            // the loop moves on to the next invoice.
            if (saved.IsFailure)
            {
                problems.AddRange(rows.Select(r => new FbrRowProblem(
                    r.RowNumber, [], $"Invoice {number}: {saved.Error}")));
                continue;
            }

            invoicesCreated++;
            rowsImported += rows.Count;
        }

        // A row can have several problems; ordering by row number keeps them together in the order
        // they were added.
        return Result.Success(new FbrPurchaseImportResult(
            invoicesCreated, rowsImported, problems.OrderBy(p => p.RowNumber).ToList(), alreadyImported));
    }

    /// <summary>The digits of a registration number, so dashes and spaces never stop a match.</summary>
    private static string Digits(string? value) =>
        value is null ? "" : new string(value.Where(char.IsDigit).ToArray());
}
