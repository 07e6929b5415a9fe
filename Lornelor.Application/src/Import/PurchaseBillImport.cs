/*
 * Plans an import of purchase bills from spreadsheet rows without saving anything. It loads the
 * company's suppliers, products, warehouses and existing bills, then checks each row and works out
 * its net amount and sales tax. Rows are then grouped into bills, and bill-level problems are
 * added to every row of that bill. Each row gets a Skip, Error or Ready status. Only the first row
 * of a Ready bill gets the delegate that later sends the create command.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Purchase-bill import. Suppliers are matched by name or code; rows with the
/// same supplier and "Bill No" become one bill; each bill is created through
/// the purchase-bill create command.
/// </summary>
internal static class PurchaseBillImport
{
    public static async Task PlanAsync(
        IApplicationDbContext db, Guid companyId, ImportPlan plan,
        List<(int RowNumber, RowValues Row)> rows, CancellationToken ct)
    {
        // Deleted suppliers and products are left out, so names that match only deleted records
        // are not found; switched-off records are still loaded so they can be reported by name.
        var suppliers = await db.Suppliers.AsNoTracking().Where(s => s.CompanyId == companyId && !s.IsDeleted).ToListAsync(ct);
        var products = await db.Products.AsNoTracking().Where(p => p.CompanyId == companyId && !p.IsDeleted).ToListAsync(ct);
        // Ordering by creation time makes the oldest warehouse the default for bills that leave
        // the Warehouse cell empty.
        var warehouses = await db.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && !w.IsDeleted).OrderBy(w => w.CreatedOn)
            .Select(w => new { w.Id, w.Name }).ToListAsync(ct);
        var warehouse = warehouses.FirstOrDefault();
        if (warehouse is null) plan.SheetProblems.Add("There is no warehouse: add one in Lists › Warehouses first.");

        // Existing bills, so a re-run skips them.
        var existing = await db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status != DocumentStatus.Cancelled
                        && i.SupplierBillNumber != null)
            .Select(i => new { i.SupplierId, i.SupplierBillNumber, i.DocumentNumber })
            .ToListAsync(ct);
        // The key is supplier id plus trimmed bill number, compared without case. If several live
        // invoices share a key, the first document number is kept.
        var existingByKey = existing
            .GroupBy(i => Key(i.SupplierId, i.SupplierBillNumber!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().DocumentNumber, StringComparer.OrdinalIgnoreCase);

        var rowErrors = new Dictionary<int, List<string>>();
        var lines = new Dictionary<int, Line>();
        // Lets the bill loop read cells such as warehouse, tax and notes from the first row of
        // each bill; ToDictionary throws if two rows share a number.
        var byRow = rows.ToDictionary(r => r.RowNumber, r => r.Row);

        foreach (var (n, row) in rows)
        {
            var errors = new List<string>();
            // Bill numbers are trimmed here, so the grouping and the existing-bill key both see
            // the trimmed value.
            var billNo = row.Get("billno").Trim();
            if (billNo.Length == 0) errors.Add("Bill No is empty.");

            var date = SalesInvoiceImport.ParseDate(row.Get("date"), out var dateBad);
            if (!row.Has("date")) errors.Add("Date is empty.");
            else if (dateBad) errors.Add($"Date \"{row.Get("date")}\" isn't a date (use 18/10/2026).");

            // A due cell that is present but fails to parse gives a null due date, which the next
            // line reports.
            DateTime? due = row.Has("due") ? SalesInvoiceImport.ParseDate(row.Get("due"), out _) : null;
            if (row.Has("due") && due is null) errors.Add($"Due date \"{row.Get("due")}\" isn't a date.");
            if (due is not null && date is not null && due.Value < date.Value) errors.Add("The due date is before the bill date.");

            var supplier = SalesInvoiceImport.Find(suppliers, row.Get("supplier"), s => s.Name, s => s.Code, out var supplierProblem);
            if (!row.Has("supplier")) errors.Add("Supplier is empty.");
            else if (supplierProblem is not null) errors.Add(supplierProblem.Replace("{what}", "supplier"));
            else if (supplier is not null && !supplier.IsActive) errors.Add($"Supplier \"{supplier.Name}\" is switched off.");

            var product = SalesInvoiceImport.Find(products, row.Get("product"), p => p.Name, p => p.Code, out var productProblem);
            if (!row.Has("product")) errors.Add("Product is empty.");
            else if (productProblem is not null) errors.Add(productProblem.Replace("{what}", "product"));
            else if (product is not null && !product.IsActive) errors.Add($"Product \"{product.Name}\" is switched off.");

            decimal qty = 0, rate = 0, scheme = 0;
            if (!row.Has("qty")) errors.Add("Quantity is empty.");
            else if (!ImportPlanner.TryAmount(row.Get("qty"), out qty, out _) || qty <= 0)
                errors.Add($"Quantity \"{row.Get("qty")}\" should be a number above 0.");
            if (row.Has("rate") && (!ImportPlanner.TryAmount(row.Get("rate"), out rate, out _) || rate < 0)) errors.Add($"Rate \"{row.Get("rate")}\" isn't a number.");
            // With no Rate cell the product's cost price is used; if the product wasn't found,
            // rate stays 0 and only the product error shows.
            if (!row.Has("rate") && product is not null)
            {
                rate = product.CostPrice;
                if (rate <= 0) errors.Add($"Rate is empty and \"{product.Name}\" has no cost price.");
            }
            if (row.Has("scheme") && (!ImportPlanner.TryAmount(row.Get("scheme"), out scheme, out _) || scheme < 0)) errors.Add($"Scheme \"{row.Get("scheme")}\" isn't a number.");
            // This check is skipped when rate is 0, so a scheme on a zero rate is not reported
            // here.
            if (scheme > rate && rate > 0) errors.Add("Scheme is more than the rate.");

            // Example: qty 10, rate 50, scheme 2 gives gross 500, scheme 20 and net 480; a Sales
            // Tax % of 18 then gives tax 86.40.
            var gross = Math.Round(qty * rate, 2);
            // Math.Clamp throws when its minimum is above its maximum, so the upper bound is kept
            // at 0 or more even if gross is negative.
            var net = gross - Math.Clamp(Math.Round(scheme * qty, 2), 0, Math.Max(gross, 0));
            var tax = 0m;
            // A Sales Tax amount takes priority over Sales Tax %, which takes priority over the
            // product's own rate.
            if (row.Has("salestax"))
            {
                if (!ImportPlanner.TryAmount(row.Get("salestax"), out tax, out _) || tax < 0)
                    errors.Add($"Sales Tax \"{row.Get("salestax")}\" isn't an amount.");
            }
            else if (row.Has("taxrate"))
            {
                var percent = SalesInvoiceImport.TaxPercent(row.Get("taxrate"));
                if (percent is null || percent < 0 || percent > 100) errors.Add($"Sales Tax % \"{row.Get("taxrate")}\" should be a percentage like 18, or Exempt.");
                else tax = Math.Round(net * percent.Value / 100, 2);
            }
            else if (product is not null)
                tax = FbrInvoiceBuilder.CalculateSalesTax(net, string.IsNullOrWhiteSpace(product.TaxRate) ? "18%" : product.TaxRate);

            // Errors and lines are stored even for failed rows, so the bill loop can read every
            // row number.
            rowErrors[n] = errors;
            lines[n] = new Line(n, supplier, product, date, due, qty, rate, scheme, net, tax, billNo);
        }

        // ---- Bills group by supplier + bill number. -------------------------
        foreach (var bill in rows.GroupBy(
            r => (lines[r.RowNumber].Supplier?.Id, lines[r.RowNumber].BillNo.ToLowerInvariant())))
        {
            var numbers = bill.Select(r => r.RowNumber).ToList();
            var first = lines[numbers[0]];
            var firstRow = byRow[numbers[0]];
            // A match with an existing bill is only looked up when the supplier was found and the
            // bill number is not empty.
            var existingNumber = first.Supplier is not null && first.BillNo.Length > 0
                ? existingByKey.GetValueOrDefault(Key(first.Supplier.Id, first.BillNo)) : null;

            // Adds a bill-level message to every row of the bill, so each row shows why the whole
            // bill fails.
            void Both(string message)
            {
                foreach (var number in numbers) rowErrors[number].Add(message);
            }

            if (numbers.Any(n => lines[n].Date != first.Date))
                Both($"Rows of bill {first.BillNo} have different dates.");

            // Warehouse, further tax, advance tax and notes are read from the first row only; the
            // same cells on later rows are ignored.
            var warehouseName = firstRow.Get("warehouse").Trim();
            var rowWarehouse = warehouseName.Length == 0 ? warehouse
                : warehouses.FirstOrDefault(w => string.Equals(w.Name, warehouseName, StringComparison.OrdinalIgnoreCase));
            if (warehouseName.Length > 0 && rowWarehouse is null)
                Both($"There is no warehouse \"{warehouseName}\" (Lists › Warehouses).");

            decimal further = 0, advance = 0;
            if (firstRow.Has("furthertax") && (!ImportPlanner.TryAmount(firstRow.Get("furthertax"), out further, out _) || further < 0))
                Both($"Further Tax \"{firstRow.Get("furthertax")}\" isn't an amount.");
            if (firstRow.Has("advancetax") && (!ImportPlanner.TryAmount(firstRow.Get("advancetax"), out advance, out _) || advance < 0))
                Both($"Advance Tax \"{firstRow.Get("advancetax")}\" isn't an amount.");

            // The books-lock check runs only for a bill that will really be created: it is new,
            // has a date and has no row errors so far.
            var needs = existingNumber is null && first.Date is not null && numbers.All(n => rowErrors[n].Count == 0);
            // A non-null result is the lock message, which is added to every row.
            if (needs && await BooksLock.CheckAsync(db, companyId, first.Date!.Value, ct) is { } locked) Both(locked);

            var rowsFail = numbers.Any(n => rowErrors[n].Count > 0);
            foreach (var n in numbers)
            {
                var l = lines[n];
                var p = new PlannedRow { RowNumber = n, Name = $"{first.BillNo} · {l.Product?.Name ?? byRow[n].Get("product")}" };
                plan.Rows.Add(p);

                // An existing bill takes priority over any errors, so a re-run shows rows already
                // imported as Skip.
                if (existingNumber is not null && first.Supplier is not null)
                {
                    p.Status = ImportRowStatus.Skip;
                    p.Message = $"Already in LORNELOR as {existingNumber} (bill {first.BillNo} of {first.Supplier.Name}).";
                    continue;
                }
                // Distinct shows a repeated message only once.
                if (rowErrors[n].Count > 0) { p.Status = ImportRowStatus.Error; p.Message = string.Join(" ", rowErrors[n].Distinct()); continue; }
                if (rowsFail) { p.Status = ImportRowStatus.Error; p.Message = $"Another row of bill {first.BillNo} has an error."; continue; }

                p.Status = ImportRowStatus.Ready;
                p.Message = $"{l.Qty:0.##} × {l.Rate:N2} = {l.Net:N2}, sales tax {l.Tax:N2}";
                // Later rows of the bill stay Ready with their own line text, but only the first
                // row posts and carries the command.
                if (n != numbers[0]) continue;

                var billLines = numbers.Select(x => lines[x]).ToList();
                var totalTax = billLines.Sum(x => x.Tax);
                // The bill total is the sum of net amounts and sales tax, plus the further and
                // advance tax from the first row.
                var total = billLines.Sum(x => x.Net) + totalTax + further + advance;
                p.Message = $"Bill {first.BillNo}: {first.Supplier!.Name}, {billLines.Count} item(s), total {total:N2}." + " " + p.Message;
                p.Posts = true;
                p.PostingDate = first.Date;

                // Each row becomes one document line with its quantity, rate and scheme.
                var lineInputs = billLines.Select(x => new DocumentLineInput(x.Product!.Id, x.Qty, x.Rate, null, x.Scheme, 0)).ToList();
                // The summed row tax is what the command receives as TaxAmount.
                var discount = totalTax;
                var supplierId = first.Supplier.Id;
                var billNumber = first.BillNo;
                var billDate = first.Date;
                var due = first.Due;
                var notes = firstRow.OrNull("notes");
                var warehouseId = rowWarehouse?.Id;
                // The command is built now and sent only when Run is called. Extras are attached
                // only when further or advance tax is above 0.
                var command = new CreatePurchaseInvoiceCommand(
                    supplierId, lineInputs, TaxAmount: discount, Date: billDate,
                    SupplierBillNumber: billNumber, DueDate: due, Notes: notes,
                    WarehouseId: warehouseId,
                    Extras: further > 0 || advance > 0
                        ? new PurchaseBillExtras(0, 0, further, 0, advance, 0, null, null, null, null, null, null, 0, null) : null);
                // Returns the command's error when it fails and null otherwise, so a null result
                // means the bill was created.
                p.Run = async ctx =>
                {
                    var r = await ctx.Sender.Send(command, ctx.Ct);
                    return r is { IsFailure: true } ? r.Error : null;
                };
            }
        }
    }

    /// <summary>
    /// Builds the text key "id|billno"; a null supplier id leaves the part before the bar empty.
    /// </summary>
    private static string Key(Guid? supplierId, string billNo) => $"{supplierId}|{billNo.Trim()}";

    /// <summary>
    /// Holds the values parsed for one row so the bill loop can group rows, total them and build
    /// the command without reading the cells again.
    /// </summary>
    private sealed record Line(
        int RowNumber, Supplier? Supplier, Product? Product, DateTime? Date, DateTime? Due,
        decimal Qty, decimal Rate, decimal Scheme, decimal Net, decimal Tax, string BillNo);
}
