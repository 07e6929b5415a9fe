/*
 * Plans an Excel import of sales invoices and turns each sheet row into a PlannedRow marked Skip,
 * Error or Ready. PlanAsync loads the company's customers, products, first warehouse, that
 * warehouse's stock and the invoices an earlier import wrote. It checks every row on its own, then
 * groups rows by Invoice No to check each invoice as a whole: one customer, date and Save as, the
 * books lock, buyer taxes, stock and credit limit. Problems are collected per row number and shown
 * together at the end. Only the first row of a ready invoice gets a Run delegate, which creates
 * the invoice and stamps its description with MarkerPrefix and the Invoice No; invoices bound for
 * FBR also get an AfterSave delegate that posts them.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Sales invoices from an Excel sheet. Every row is checked up front and every
/// problem comes back in the plan; only a clean invoice gets written when the
/// import is run. Each written invoice remembers the Invoice No it came from,
/// so running the same import again skips it.
/// </summary>
internal static class SalesInvoiceImport
{
    /// <summary>Where imported rows remember where they came from - the marker the next import looks for, and so the second run changes nothing.</summary>
    public const string MarkerPrefix = "Imported from Excel:";

    /// <summary>The Invoice No a row was imported under, or "" for a row of any other kind.</summary>
    internal static string OldNumberOf(string? description) =>
        description != null && description.StartsWith(MarkerPrefix, StringComparison.OrdinalIgnoreCase)
            ? description[MarkerPrefix.Length..].Trim() : string.Empty;

    /// <summary>
    /// Matches a sheet invoice to an earlier import by customer and Invoice No together, for
    /// example "&lt;customer guid&gt;|INV-7". A null customer id leaves the part before "|" empty.
    /// </summary>
    private static string ImportedKey(Guid? customerId, string invoiceNo) => $"{customerId}|{invoiceNo.Trim()}";

    /// <summary>
    /// Used only to compare the override text with "exempt" regardless of case and spaces.
    /// </summary>
    private static string Key(string text) => text.Trim().ToLowerInvariant();

    /// <summary>What Sales Tax % Override asks for, in percentage points: 5, 13 or 18; Exempt is 0%.</summary>
    internal static decimal? TaxPercent(string text)
    {
        // Strips spaces and any trailing '%' signs, so " 18 % " becomes "18".
        var t = text.Trim().TrimEnd('%').Trim();
        if (t.Equals("exempt", StringComparison.OrdinalIgnoreCase)) return 0;
        if (!decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                out var value)) return null;
        // A value strictly between 0 and 1 is read as a fraction, so 0.18 becomes 18. The value 1
        // stays 1%. Negative values come back unchanged for the caller to reject.
        return value > 0 && value < 1 ? value * 100 : value;
    }

    /// <summary>Third Schedule goods are taxed on their retail price.</summary>
    internal static bool IsThirdSchedule(Product product) =>
        FbrSaleTypes.IsThirdSchedule(FbrScenarios.Resolve(product.SaleType)?.SaleType ?? product.SaleType);

    /// <summary>
    /// Returns the line after its scheme discount as Gross, so Gross is the net amount. Example:
    /// qty 10, rate 100, scheme 5 gives 1000 - 50 = 950. Sales tax is worked on 950, and Total is
    /// 950 plus that tax.
    /// </summary>
    internal static (decimal Gross, decimal SalesTax, decimal Total) Amounts(decimal qty, decimal rate, decimal scheme,
        string taxRate, Product product)
    {
        decimal gross = Math.Round(qty * rate, 2);
        // The scheme discount is capped between 0 and the gross amount. Scheme 200 on a gross of
        // 100 leaves net 0, never a negative line.
        decimal net = gross - Math.Clamp(Math.Round(scheme * qty, 2), 0, Math.Max(gross, 0));
        // A blank tax rate falls back to "18%", the same default the taxrate check uses for a
        // product with no rate.
        string basis = string.IsNullOrWhiteSpace(taxRate) ? "18%" : taxRate;
        // Third Schedule goods with a retail price are taxed on retail price × qty, rounded away
        // from zero. A Third Schedule item whose RetailPrice is 0 falls back to tax on net.
        decimal salesTax = IsThirdSchedule(product) && product.RetailPrice > 0
            ? FbrInvoiceBuilder.CalculateSalesTax(Math.Round(product.RetailPrice * qty, 2, MidpointRounding.AwayFromZero), basis)
            : FbrInvoiceBuilder.CalculateSalesTax(net, basis);
        return (net, salesTax, net + salesTax);
    }

    /// <summary>A sheet row with its row number.</summary>
    private sealed record InvoiceRow(int RowNumber, RowValues Values);

    /// <summary>
    /// Looks up by code first, then by name, both trimmed and case-insensitive, and takes only a
    /// single exact match. Empty text returns null with no problem, because callers report an empty
    /// cell themselves.
    /// </summary>
    internal static T? Find<T>(IReadOnlyList<T> items, string text, Func<T, string> name, Func<T, string> code,
        out string? problem) where T : class
    {
        problem = null;
        if (text.Trim().Length == 0) return null;
        var byCode = items.Where(i => string.Equals(code(i), text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (byCode.Count == 1) return byCode[0];
        var byName = items.Where(i => string.Equals(name(i), text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (byName.Count == 1) return byName[0];
        // The doubled braces leave a literal "{what}" in the message, which callers replace with
        // "customer" or "product".
        problem = byName.Count > 1 ? $"Two {{what}}s are called \"{text.Trim()}\": use the code instead."
            : $"There is no {{what}} \"{text.Trim()}\" in LORNELOR (pick it from the list in the template).";
        return null;
    }

    /// <summary>
    /// An empty cell returns null with invalid false. Text that isn't a date returns null with
    /// invalid true. A plain number strictly between 20000 and 80000 is read as an OLE Automation
    /// date serial, as Excel writes dates.
    /// </summary>
    internal static DateTime? ParseDate(string text, out bool invalid)
    {
        invalid = false;
        string t = text.Trim();
        if (t.Length == 0) return null;
        if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var serial) && serial > 20000 && serial < 80000)
            return DateTime.FromOADate(serial).Date;
        // All formats are day-first or ISO and parsed with the invariant culture. Two-digit years
        // follow that calendar's two-digit-year rule.
        string[] formats = ["d/M/yyyy", "dd/MM/yyyy", "d-M-yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "d-MMM-yyyy", "dd-MMM-yyyy", "d MMM yyyy", "dd MMM yyyy", "d/M/yy", "dd/MM/yy", "d.M.yyyy"];
        // The second try parses only the text before the first space, so a cell like "18/10/2026
        // 00:00:00" still reads as a date. Text such as "18 Oct 2026" matches whole on the first
        // try.
        if (DateTime.TryParseExact(t, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ||
            DateTime.TryParseExact(t.Split(' ')[0], formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d)) return d.Date;
        // Reached only for non-empty text that matched no format and no serial.
        invalid = true;
        return null;
    }

    /// <summary>A number out of an optional cell: null when the cell is empty or isn't a number.</summary>
    internal static decimal? OptionalNumber(RowValues v, string key) =>
        v.Has(key) && decimal.TryParse(v.Get(key).Trim().TrimEnd('%'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// An invoice's tax picture: the goods, the sales tax, further tax on the goods
    /// outside the Third Schedule, and advance tax on everything plus the tax itself.
    /// Every amount is rounded to the paisa.
    /// </summary>
    internal sealed class InvoiceTax
    {
        public decimal Net { get; init; }
        public decimal SalesTax { get; init; }
        public decimal Further { get; init; }
        /// <summary>
        /// The further tax as an effective rate over the whole net amount, which is lower than the
        /// buyer's rate when some lines are Third Schedule.
        /// </summary>
        public decimal FurtherPercent { get; init; }
        public decimal Advance { get; init; }
        public decimal AdvancePercent { get; init; }
        public AdvanceTaxKind Kind { get; init; }
        /// <summary>
        /// Settable after Work so that PlanAsync can append notes on sheet-versus-today rate
        /// differences.
        /// </summary>
        public string Note { get; set; } = string.Empty;
        public required BuyerTaxStatus Status { get; init; }
        public decimal Total => Net + SalesTax + Further + Advance;

        /// <summary>
        /// Sums each line's net and sales tax through Amounts. Further tax applies only to the net
        /// of lines outside the Third Schedule. Advance tax applies to net + sales tax + further.
        /// Example: lines of 1000 (normal) and 500 (Third Schedule) with further 4% give further 40
        /// and FurtherPercent 4 × 1000 / 1500 = 2.6667. If sales tax is 270, advance 0.5% of 1810
        /// is 9.05.
        /// </summary>
        public static InvoiceTax Work(IReadOnlyList<(decimal Qty, decimal Rate, decimal Scheme, string TaxRate, Product Product)> lines,
            decimal furtherPct, AdvanceTaxKind kind, decimal advancePct, BuyerTaxStatus status)
        {
            decimal net = 0, sales = 0, taxable = 0;
            foreach (var l in lines)
            {
                var (gross, salesTax, _) = Amounts(l.Qty, l.Rate, l.Scheme, l.TaxRate, l.Product);
                net += gross;
                sales += salesTax;
                if (!IsThirdSchedule(l.Product)) taxable += gross;
            }
            decimal further = Math.Round(taxable * furtherPct / 100, 2);
            decimal advance = Math.Round((net + sales + further) * advancePct / 100, 2);
            return new InvoiceTax
            {
                Net = net, SalesTax = sales, Further = further, Advance = advance,
                FurtherPercent = net > 0 ? Math.Round(furtherPct * taxable / net, 4) : 0,
                AdvancePercent = advancePct, Kind = kind, Status = status,
            };
        }
    }

    /// <summary>
    /// Fills plan.SheetProblems, plan.TaxChanges and plan.Rows; rows arrive as (row number, cell
    /// values). Without buyerTax, every buyer's ATL status stays unknown. Without hsUnits, the FBR
    /// unit check against HS codes is skipped.
    /// </summary>
    public static async Task PlanAsync(IApplicationDbContext db, Guid companyId, ImportPlan plan,
        List<(int number, RowValues values)> rows, CancellationToken ct, IBuyerTaxCheck? buyerTax = null, Application.Features.Fbr.IFbrHsUnits? hsUnits = null)
    {
        // Inactive customers and products are still loaded so a row naming one is told it is
        // switched off rather than not found.
        var customers = await db.Customers.AsNoTracking().Where(c => c.CompanyId == companyId && !c.IsDeleted).ToListAsync(ct);
        var products = await db.Products.AsNoTracking().Where(p => p.CompanyId == companyId && !p.IsDeleted).ToListAsync(ct);
        // The oldest warehouse is the one stock is checked against and the one every imported
        // invoice is created in.
        var warehouse = await db.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && !w.IsDeleted).OrderBy(w => w.CreatedOn).FirstOrDefaultAsync(ct);
        // Stock is summed per product in that warehouse only. With no warehouse the dictionary is
        // empty and a sheet problem is added below.
        var stock = warehouse == null ? new Dictionary<Guid, decimal>() : await db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.WarehouseId == warehouse.Id && !s.IsDeleted)
            .GroupBy(s => s.ProductId).Select(g => new { g.Key, Qty = g.Sum(s => s.Quantity) })
            .ToDictionaryAsync(g => g.Key, g => g.Qty, ct);
        // Earlier imports are recognised only by the marker at the start of their description, the
        // text Run writes.
        var already = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Description != null && i.Description.StartsWith(MarkerPrefix))
            .Select(i => new { i.Description, i.InvoiceNumber, i.CustomerId })
            .ToListAsync(ct);
        // Grouping first keeps duplicate customer/number pairs from breaking ToDictionary; the
        // first invoice number found is the one reported.
        var done = already.GroupBy(i => ImportedKey(i.CustomerId, OldNumberOf(i.Description)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().InvoiceNumber, StringComparer.OrdinalIgnoreCase);

        // Whatever is wrong comes back once, up front: fix it and import again.
        if (warehouse == null) plan.SheetProblems.Add("There is no warehouse: add one in Lists › Warehouses first.");

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        bool allowNegativeStock = options.AllowNegativeStock;
        bool itemGridShowsSecondUnit = options.Invoice.ShowQty2;
        // Every row gets an entry here, possibly empty, and later passes index it directly by row
        // number.
        var rowErrors = new Dictionary<int, List<string>>();
        // Per row: the further and advance tax percentages the sheet gives.
        var sheetTax = new Dictionary<int, (decimal? Further, decimal? Advance)>();
        // What each invoice works out to at its own date, computed up front.
        var invoiceTax = new Dictionary<string, InvoiceTax>(StringComparer.OrdinalIgnoreCase);
        // Buyer: on || off || null, looked up once per buyer.
        var buyerStatus = new Dictionary<Guid, BuyerTaxStatus>();

        // Filled for every row, including rows with errors, so the invoice passes can look up any
        // row number.
        var parsed = new Dictionary<int, (Customer? Customer, Product? Product, DateTime? Date, DateTime? Due,
            decimal Qty, decimal Rate, decimal Scheme, string? TaxRate, bool Posts, decimal? Qty2, string? Unit2)>();
        // Rows whose invoice is sent to FBR once it is saved.
        var toFbr = new HashSet<int>();
        foreach (var (number, v) in rows)
        {
            var problems = new List<string>();
            if (!v.Has("invoice")) problems.Add("Invoice No. is empty.");
            // An empty date gives null without badDate, so only "Date is empty." is reported.
            DateTime? date = ParseDate(v.Get("date"), out bool badDate);
            if (!v.Has("date")) problems.Add("Date is empty.");
            else if (badDate) problems.Add($"Date \"{v.Get("date")}\" isn't a date (use 18/10/2026).");
            // The due date defaults to 30 days after the invoice date. If the date itself failed,
            // due is null too.
            DateTime? due = v.Has("due") ? ParseDate(v.Get("due"), out _) : date?.AddDays(30);
            if (v.Has("due") && due == null) problems.Add($"Due date \"{v.Get("due")}\" isn't a date.");
            // Find returns null without a problem for an empty cell, so the empty check comes
            // first and the lookup error second.
            Customer? customer = Find(customers, v.Get("customer"), c => c.Name, c => c.Code, out var cErr);
            if (!v.Has("customer")) problems.Add("Customer is empty.");
            else if (cErr != null) problems.Add(cErr.Replace("{what}", "customer"));
            else if (!customer!.IsActive) problems.Add($"Customer \"{customer.Name}\" is switched off.");
            Product? product = Find(products, v.Get("product"), p => p.Name, p => p.Code, out var pErr);
            if (!v.Has("product")) problems.Add("Product is empty.");
            else if (pErr != null) problems.Add(pErr.Replace("{what}", "product"));
            else if (!product!.IsActive) problems.Add($"Product \"{product.Name}\" is switched off.");

            decimal qty = 0;
            decimal rate = 0, scheme = 0;
            if (!v.Has("qty")) problems.Add("Quantity is empty.");
            else if (!ImportPlanner.TryAmount(v.Get("qty"), out qty, out _) || qty <= 0) problems.Add($"Quantity \"{v.Get("qty")}\" should be a number above 0.");
            if (v.Has("rate") && (!ImportPlanner.TryAmount(v.Get("rate"), out rate, out _) || rate < 0)) problems.Add($"Rate \"{v.Get("rate")}\" isn't a number.");
            // A blank rate takes the product's sale price. When the product wasn't found, rate
            // stays 0 and no rate message is added.
            if (!v.Has("rate") && product != null) { rate = product.SalePrice; if (rate <= 0) problems.Add($"Rate is empty and \"{product.Name}\" has no sale price."); }
            if (v.Has("scheme") && (!ImportPlanner.TryAmount(v.Get("scheme"), out scheme, out _) || scheme < 0)) problems.Add($"Scheme \"{v.Get("scheme")}\" isn't a number.");
            // Checked only for a positive rate. A per-unit scheme above the rate would otherwise
            // be capped to a zero line by Amounts.
            if (scheme > rate && rate > 0) problems.Add("Scheme is more than the rate.");

            // This line's own sales tax rate, when the sheet gives one; otherwise the item's.
            string? rateOverride = null; // The line's own sales tax %, as the import records it: "Exempt" or "<n>%".
            decimal? ownRate = null;
            if (v.Has("taxoverride"))
            {
                ownRate = TaxPercent(v.Get("taxoverride"));
                // null, negative and over-100 values are all refused. ownRate is reset so the
                // taxrate check below compares with the product's rate instead.
                if (ownRate is null or < 0 or > 100)
                { problems.Add($"Sales Tax % Override \"{v.Get("taxoverride")}\" should be a percentage like 0, 5 or 18, or Exempt."); ownRate = null; }
                else rateOverride = Key(v.Get("taxoverride")) == "exempt" ? "Exempt" : $"{ownRate.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%";
            }
            // The taxrate column only checks and is never stored. It must agree within 0.001 with
            // the override when there is one, otherwise with the product's rate, where a blank
            // rate counts as 18% and an unparsable one as 0.
            if (v.Has("taxrate") && product != null)
            {
                // The sales tax rate moves invoice money, so a file that disagrees with the products is refused.
                decimal? wanted = TaxPercent(v.Get("taxrate"));
                decimal have = FbrInvoiceBuilder.TryParseRatePercent(string.IsNullOrWhiteSpace(product.TaxRate) ? "18%" : product.TaxRate, out var rp) ? rp : 0;
                if (wanted == null) problems.Add($"Sales tax \"{v.Get("taxrate")}\" should be a percentage like 18.");
                else if (ownRate is { } o ? Math.Abs(wanted.Value - o) > 0.001m
                    : Math.Abs(wanted.Value - have) > 0.001m)
                    problems.Add(ownRate is { } want
                        ? $"Sales tax {wanted:0.##}% in the sheet, but the override says {want:0.##}%."
                        : $"Sales tax {wanted:0.##}% in the sheet, but \"{product.Name}\" is {have:0.##}% in LORNELOR. "
                          + $"The rate comes from the item: change it in LORNELOR and download a new template, "
                          + $"or put this line's own rate in Sales Tax % Override.");
            }
            // Kept unvalidated; a cell that isn't a number becomes null and is simply not
            // compared.
            sheetTax[number] = (OptionalNumber(v, "furtherpct"), OptionalNumber(v, "advancepct"));

            // "Saved as" decides each invoice's state and whether it's sent to FBR - Confirmed is
            // final and posted.
            bool posts = false;
            // A missing Save as cell leaves the row a draft.
            if (v.Has("saveas"))
            {
                var dest = v.Get("saveas").Trim().ToLowerInvariant();
                if (dest is "confirm" or "confirmed" or "final" or "post") posts = true;
                else if (dest.Contains("fbr"))
                {
                    posts = true;
                    toFbr.Add(number);
                    if (rateOverride != null)
                        problems.Add("A line with its own sales tax (Sales Tax % Override) can't be sent to FBR from the import: import it as Confirmed and post it from the invoice, or set the item's rate and sale type in LORNELOR.");
                    // With the second-unit grid on and a uom2 cell given, the sheet's unit is what
                    // FBR gets. Otherwise the unit comes from the product.
                    string? fbrUnit = itemGridShowsSecondUnit && v.Has("uom2") ? v.Get("uom2").Trim()
                        : product == null ? null : FbrHsUnitRules.FbrUnitOf(product.UnitOfMeasure, product.SecondUnit, itemGridShowsSecondUnit);
                    // Services, items without a normalised HS code, and HS codes the units source
                    // doesn't know skip this check.
                    if (product != null && !product.IsService)
                    {
                        string? hs = FbrHsUnitRules.Normalize(product.HsCode);
                        if (hs != null)
                        {
                            var accepted = hsUnits?.Known(hs);
                            if (accepted != null && !FbrHsUnitRules.Accepts(accepted, fbrUnit))
                                problems.Add($"\"{product.Name}\" is in {fbrUnit}, but FBR takes {FbrHsUnitRules.Say(accepted)} for HS {hs}. Press Items › Update FBR units, or change the item's unit in LORNELOR.");
                        }
                    }
                }
                else if (dest is not ("draft" or "drafts"))
                    problems.Add($"Save as \"{v.Get("saveas")}\" should be Draft, Confirmed or Confirmed + FBR.");
            }

            decimal? qty2 = null;
            if (v.Has("qty2"))
            {
                if (ImportPlanner.TryAmount(v.Get("qty2"), out var second, out _) && second >= 0) qty2 = second;
                else problems.Add($"Qty 2 \"{v.Get("qty2")}\" isn't a number.");
            }

            // The same list is stored, so problems added further down in this iteration still land
            // in rowErrors.
            rowErrors[number] = problems;
            string? unit2 = v.OrNull("uom2");
            // The second unit of measure is off: the grid has no Qty 2 column, so a qty2 cell
            // and any uom2 value are left out.
            if (!itemGridShowsSecondUnit) { qty2 = null; unit2 = null; }
            else if (product != null)
            {
                // No unit column given: take the item's second unit.
                if (unit2 == null) unit2 = string.IsNullOrWhiteSpace(product.SecondUnit) ? null : product.SecondUnit;
                // A second unit without its quantity: work the quantity out from the item's factor.
                if ((qty2 ?? 0) <= 0 && unit2 != null && product.SecondUnitFactor > 0 && FbrUnitsOfMeasure.Same(unit2, product.SecondUnit))
                    qty2 = Math.Round(qty * product.SecondUnitFactor, 4);
                // FBR refuses a zero quantity, so a row bound for FBR whose quantity in FBR's unit
                // is missing is a mistake.
                if (toFbr.Contains(number) && FbrUnitsOfMeasure.FbrQuantityMissing(unit2, qty2, product.UnitOfMeasure))
                    problems.Add($"\"{product.Name}\" goes to FBR in {unit2}: fill in Qty 2 (how many {unit2}), or give the item how many {unit2} are in one {product.UnitOfMeasure}.");
            }
            // rateOverride is stored as TaxRate; null means the product's own rate is used later.
            parsed[number] = (customer, product, date, due, qty, rate, scheme, rateOverride, posts, qty2, unit2);
        }

        // Invoices this buyer already has from an earlier import.
        var invoiceNumbersUsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Groups keep first-appearance order, and blank Invoice Nos are left out because those
        // rows already carry an error. An invoice counts as imported before only when all its rows
        // resolve to one customer and that customer/number key was found.
        foreach (var entry in rows.GroupBy(r => r.values.Get("invoice").Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0))
        {
            var buyerRecord = parsed[entry.First().number].Customer;
            if (buyerRecord != null && entry.All(r => parsed[r.number].Customer?.Id == buyerRecord.Id) &&
                done.TryGetValue(ImportedKey(buyerRecord.Id, entry.Key), out string? saved))
                invoiceNumbersUsed[entry.Key] = saved;
        }

        // Stock and credit limits come off everything the invoices add up to, in order.
        var stockPending = new Dictionary<Guid, decimal>(stock);
        var pending = customers.ToDictionary(c => c.Id, c => c.OutstandingBalance);

        // A buyer may have several lines, and they all land on one invoice.
        foreach (var entry in rows.GroupBy(r => r.values.Get("invoice").Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0))
        {
            // An already-imported invoice is shown as Skip and takes no stock, credit or ATL
            // lookup.
            if (invoiceNumbersUsed.ContainsKey(entry.Key)) continue;  // Imported already: no tax lookup.
            var numbers = entry.Select(r => r.number).ToList();
            var first = parsed[numbers[0]];
            // An invoice-level problem is added to every row of that invoice.
            void Fail(string message) { foreach (int n in numbers) rowErrors[n].Add(message); }

            if (numbers.Any(n => parsed[n].Customer?.Id != first.Customer?.Id)) Fail($"Rows of invoice {entry.Key} have different customers.");
            if (numbers.Any(n => parsed[n].Date != first.Date)) Fail($"Rows of invoice {entry.Key} have different dates.");
            if (numbers.Any(n => parsed[n].Posts != first.Posts)) Fail($"Rows of invoice {entry.Key} don't all say the same in Save as.");
            // Checked only for posting invoices with a date. Any non-null message from the lock
            // check becomes the error.
            if (first.Posts && first.Date is { } postingDate && await BooksLock.CheckAsync(db, companyId, postingDate, ct) is { } locked)
                Fail(locked);

            var buyer = first.Customer;
            // Tax is worked only when the buyer and every product resolved. Any invoice that
            // reaches Ready meets this, because a missing customer or product is already a row
            // error.
            if (buyer != null && numbers.All(n => parsed[n].Product != null))
            {
                // One ATL lookup per buyer, at the date of that buyer's first invoice in the
                // sheet.
                if (!buyerStatus.TryGetValue(buyer.Id, out var status))
                {
                    status = buyerTax == null ? new BuyerTaxStatus(null, null)
                        : await buyerTax.CheckAsync(buyer, first.Date ?? DateTime.Today, ct);
                    buyerStatus[buyer.Id] = status;
                }
                var (further, advanceKind, advanceRate) = BuyerTaxRules.For(buyer, status, options.AdvanceTaxRates);
                // A line's override text wins; otherwise the product's TaxRate is used, and a
                // blank one is taxed at 18% in Amounts.
                var tax = InvoiceTax.Work(numbers.Select(n => parsed[n]).Select(l => (l.Qty, l.Rate, l.Scheme, l.TaxRate ?? l.Product!.TaxRate, l.Product!)).ToList(),
                    further, advanceKind, advanceRate, status);
                invoiceTax[entry.Key] = tax;

                // Checked against Excel only when Excel named its own rate.
                var furtherInSheet = numbers.Select(n => sheetTax[n].Further).FirstOrDefault(x => x != null);
                var advanceInSheet = numbers.Select(n => sheetTax[n].Advance).FirstOrDefault(x => x != null);
                // What this buyer's further tax amounts to today, per ATL.
                string state = status.SalesTaxActive is { } b ? (b ? "on FBR's sales tax ATL" : "not on FBR's sales tax ATL")
                    : Features.Fbr.FbrBuyerRules.IsEndConsumer(buyer.RegistrationType) ? "end consumer"
                    : $"{BuyerTaxRules.RegistrationOf(buyer).ToLowerInvariant()}, ATL not checked";
                // A difference doesn't fail the row. The rate worked out today is used and the
                // difference goes to TaxChanges and the invoice note. Example: sheet 3%, today 4%
                // gives the note "Further tax now 4% (sheet 3%)."
                if (furtherInSheet is { } wantF && Math.Abs(wantF - further) > 0.001m)
                {
                    plan.TaxChanges.Add($"Invoice {entry.Key} ({buyer.Name}): further tax {wantF:0.##}% in the sheet, {further:0.##}% today ({state}).");
                    tax.Note += $" Further tax now {further:0.##}% (sheet {wantF:0.##}%).";
                }
                if (advanceInSheet is { } wantA && Math.Abs(wantA - advanceRate) > 0.001m)
                {
                    string kindWord = AdvanceTax.ToCode(advanceKind) ?? "none";
                    string income = status.IncomeTaxActive is { } i ? (i ? "on the income tax ATL" : "not on the income tax ATL") : "income tax ATL unknown";
                    plan.TaxChanges.Add($"Invoice {entry.Key} ({buyer.Name}): advance tax ({kindWord}) {wantA:0.##}% in the sheet, {advanceRate:0.##}% today ({income}).");
                    tax.Note += $" Advance tax now {advanceRate:0.##}% (sheet {wantA:0.##}%).";
                }
            }

            // Stock and credit are checked only for posting invoices with no errors so far.
            if (first.Posts && numbers.All(n => rowErrors[n].Count == 0))
            {
                // With negative stock allowed, the Where drops every group. Services are never
                // counted. Quantities of one product across the invoice's lines are summed.
                foreach (var productGroup in numbers.Where(n => !parsed[n].Product!.IsService).GroupBy(n => parsed[n].Product!.Id).Where(_ => !allowNegativeStock))
                {
                    decimal wanted = productGroup.Sum(n => parsed[n].Qty);
                    decimal have = stockPending.GetValueOrDefault(productGroup.Key);
                    // A shortfall leaves stockPending unchanged. Example: stock 10, invoice A
                    // takes 6 and leaves 4, then invoice B needing 5 fails and 4 remains for later
                    // invoices.
                    if (wanted > have)
                    {
                        foreach (int n in productGroup)
                            rowErrors[n].Add($"Only {have:0.##} of \"{parsed[n].Product!.Name}\" in stock for confirmed invoices (needs {wanted:0.##}). Import as Draft, or add stock first.");
                        continue;
                    }
                    stockPending[productGroup.Key] = have - wanted;
                }

                var who = first.Customer!;
                // Uses the full total with further and advance tax when it was worked out,
                // otherwise the sum of line totals.
                decimal inv = invoiceTax.TryGetValue(entry.Key, out InvoiceTax? tot) ? tot.Total
                    : numbers.Sum(n => Amounts(parsed[n].Qty, parsed[n].Rate, parsed[n].Scheme, parsed[n].TaxRate ?? parsed[n].Product!.TaxRate, parsed[n].Product!).Total);
                // A credit limit of 0 or below means no limit. Example: limit 100,000, owing
                // 90,000 and an invoice of 15,000 fails. An invoice that fits is added to what the
                // buyer owes.
                if (who.CreditLimit > 0 && pending[who.Id] + inv > who.CreditLimit)
                    Fail($"{who.Name}'s credit limit ({who.CreditLimit:N2}) would be passed: owes {pending[who.Id]:N2}, this invoice {inv:N2}.");
                else pending[who.Id] += inv;
            }
        }

        // Unlike the earlier passes, this one includes the blank-Invoice-No group so those rows
        // still appear as errors.
        foreach (var entry in rows.GroupBy(r => r.values.Get("invoice").Trim(), StringComparer.OrdinalIgnoreCase).ToList())
        {
            var numbers = entry.Select(r => r.number).ToList();
            var buyer = parsed[numbers[0]].Customer;
            string? old = invoiceNumbersUsed.GetValueOrDefault(entry.Key);
            bool failed = numbers.Any(n => rowErrors[n].Count > 0);
            foreach (var (number, v) in entry)
            {
                var p = parsed[number];
                var row = new PlannedRow { RowNumber = number, Name = $"{entry.Key} · {p.Product?.Name ?? v.Get("product")}" };
                plan.Rows.Add(row);

                // buyer is non-null here, since an invoice number is only recorded as used when
                // its customer resolved.
                if (old != null) { row.Status = ImportRowStatus.Skip; row.Message = $"Already imported as {old} (Invoice No {entry.Key}, {buyer!.Name})."; continue; }
                // Distinct drops a message repeated for the same row.
                if (rowErrors[number].Count > 0) { row.Status = ImportRowStatus.Error; row.Message = string.Join(" ", rowErrors[number].Distinct()); continue; }
                // One bad row blocks its whole invoice, so the other rows say why they weren't
                // imported.
                if (failed) { row.Status = ImportRowStatus.Error; row.Message = $"Another row of invoice {entry.Key} has an error."; continue; }

                var (gross, salesTax, _) = Amounts(p.Qty, p.Rate, p.Scheme, p.TaxRate ?? p.Product!.TaxRate, p.Product!);
                row.Status = ImportRowStatus.Ready;
                row.Message = $"{p.Qty:0.##} × {p.Rate:N2} = {gross:N2}, sales tax {salesTax:N2}";
                // The invoice is written once, from its first row.
                if (number != numbers[0]) continue;
                var lines = numbers.Select(n => parsed[n]).ToList();
                var it = invoiceTax[entry.Key];
                row.Message = $"Invoice {entry.Key}: {p.Customer!.Name}, {lines.Count} item(s), total {it.Total:N2}, as {(p.Posts ? "Confirmed" : "Draft")}." +
                              (it.Further > 0 ? $" Further tax {it.Further:N2}." : "") + (it.Advance > 0 ? $" Advance tax {it.Advance:N2}." : "") + it.Note +
                              $" {row.Message}";
                row.Posts = p.Posts;
                row.PostingDate = p.Date;

                string key = entry.Key;
                // One row marked for FBR sends the whole invoice, since Save as is only checked
                // for agreeing on posting.
                bool postsToFbr = numbers.Any(toFbr.Contains);
                if (postsToFbr) row.Message += " Posted to FBR after it is saved.";
                Guid warehouseId = warehouse?.Id ?? Guid.Empty;
                // Run sets these after a successful save and AfterSave reads them, so AfterSave
                // only does anything after Run has succeeded.
                Guid? savedId = null;
                string? savedNumber = null;
                row.Run = async ctx =>
                {
                    // The scheme goes in both per unit and as the line discount, scheme × qty
                    // rounded to 2 places, as Amounts works it.
                    var batch = lines.Select(l => new DocumentLineInput(l.Product!.Id, l.Qty, l.Rate, null, l.Scheme,
                        Math.Round(l.Scheme * l.Qty, 2), null, null, null, null, null,
                        l.Qty2, l.Unit2, null, null, null, null)).ToList();
                    // ATL results are recorded as "Active" or "In-Active", with the invoice date
                    // as the check date, only when the lookup gave an answer.
                    var extras = new SalesInvoiceExtrasInput(null, null, null, null, null,
                        it.Status.SalesTaxActive is { } active ? (active ? "Active" : "In-Active") : null,
                        it.Status.SalesTaxActive.HasValue ? p.Date : null,
                        AdvanceTax.ToCode(it.Kind), null,
                        it.Status.IncomeTaxActive,
                        it.Status.IncomeTaxActive.HasValue ? p.Date : null,
                        null, null, null, null, null, null, null, null, null, null);
                    // The tax amounts come from the plan's InvoiceTax rather than being worked
                    // again, and !p.Posts turns with the Save as choice.
                    var created = await ctx.Sender.Send(new CreateFullSalesInvoiceCommand(
                        p.Customer!.Id, warehouseId, batch, it.SalesTax, it.Further, 0, it.Advance, 0,
                        0, 0, 0, 0, 0, p.Date, p.Due, null, false, null, null, !p.Posts, null, extras, null, null), ctx.Ct);
                    // A failed create becomes this row's error, and nothing is stamped.
                    if (created.IsFailure) return created.Error;

                    var inv = await ctx.Db.SalesInvoices.FirstAsync(i => i.Id == created.Value.Id, ctx.Ct);
                    // This text must start with MarkerPrefix, because the next import finds
                    // earlier invoices through it.
                    inv.SetDescription($"Imported from Excel: {key}", "import");
                    await ctx.Db.SaveChangesAsync(ctx.Ct);
                    savedId = created.Value.Id; savedNumber = created.Value.InvoiceNumber;
                    return null;
                };
                if (postsToFbr) row.AfterSave = async ctx =>
                {
                    // No saved invoice means Run failed or didn't run, so nothing is posted.
                    if (savedId is not { } id) return null;
                    var posted = await ctx.Sender.Send(new PostSalesInvoicesToFbrCommand([id]), ctx.Ct);
                    // Only the first FBR problem is reported, and a null problem means the post
                    // went through.
                    string? problem = posted.IsFailure ? posted.Error : posted.Value.Problems.FirstOrDefault();
                    return problem == null ? null
                        : $"Saved as {savedNumber} (confirmed) but not posted to FBR: {problem} Post it from the invoice report (Not posted to FBR).";
                };
            }
        }
    }
}
