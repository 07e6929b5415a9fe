/*
 * Turns parsed product rows from an import file into a plan: each row gets a status, a message
 * and, unless it has errors, a Run action that later adds or updates a product. PlanAsync first
 * loads the company's non-deleted products, categories, brands, warehouses and units once. It then
 * checks every row against earlier rows of the file and against those lists, collecting problems.
 * Matched rows become skips or updates, depending on _existing. Unmatched rows become new
 * products, with the file's code or one from NextCode, which shares takenCodes and next with the
 * loop.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Products;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// CSV in, shelf out: what the importer has in the file, set against what is already here.
/// </summary>
internal sealed partial class ImportPlanner
{
    /// <summary>
    /// Adds one plan row per input row, in input order; Line is the file's row number, which the
    /// duplicate messages quote.
    /// </summary>
    public async Task PlanAsync(List<(int Line, RowValues Values)> rows, ImportPlan plan,
        CancellationToken ct)
    {
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == _companyId && !p.IsDeleted).ToListAsync(ct);
        var cats = await _db.Categories.AsNoTracking()
            .Where(c => c.CompanyId == _companyId && !c.IsDeleted)
            .Select(c => new { c.Id, c.Name }).ToListAsync(ct);
        var brands = await _db.Brands.AsNoTracking()
            .Where(b => b.CompanyId == _companyId && !b.IsDeleted)
            .Select(b => new { b.Id, b.Name }).ToListAsync(ct);
        // Ordered by CreatedOn so that FirstOrDefault below picks the earliest-created warehouse
        // when a row names none.
        var whs = await _db.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == _companyId && !w.IsDeleted)
            .OrderBy(w => w.CreatedOn).Select(w => new { w.Id, w.Name }).ToListAsync(ct);
        var units = await _db.Units.AsNoTracking()
            .Where(u => u.CompanyId == _companyId && !u.IsDeleted)
            .Select(u => new { u.Name, u.Symbol }).ToListAsync(ct);
        // Names and symbols go into one list, so the unit column may hold either form.
        var unitNames = units.SelectMany(u => new[] { u.Name, u.Symbol }).ToList();

        // Codes and names already taken - in the shelf, in the file, and this run.
        var takenCodes = products.Select(p => p.Code).ToHashSet();
        // Starting number for generated codes, taken from the existing codes; NextCode advances
        // it.
        var next = ProductCodeSuggester.NextNumber(products.Select(p => p.Code));

        // Each maps the Key of a value to the first row that used it, and a later row with the
        // same key is flagged with that row number. A row claims its name, code and barcode here
        // even if it ends up with other problems.
        var firstName = new Dictionary<string, int>();
        var firstCode = new Dictionary<string, int>();
        var firstBarcode = new Dictionary<string, int>();

        foreach (var (line, v) in rows)
        {
            var problems = new List<string>();
            var name = v.Get("name");
            var code = v.Get("code");
            var barcode = v.Get("barcode");

            if (name.Length == 0) problems.Add("Name is empty.");
            if (name.Length > 0 && firstName.TryGetValue(Key(name), out var sameName))
                problems.Add($"The same name is on row {sameName}.");
            else if (name.Length > 0) firstName[Key(name)] = line;
            if (code.Length > 0 && firstCode.TryGetValue(Key(code), out var sameCode))
                problems.Add($"The same code is on row {sameCode}.");
            else if (code.Length > 0) firstCode[Key(code)] = line;
            if (barcode.Length > 0 && firstBarcode.TryGetValue(Key(barcode), out var sameBar))
                problems.Add($"The same barcode is on row {sameBar}.");
            else if (barcode.Length > 0) firstBarcode[Key(barcode)] = line;

            // The shelf: by code, and only by name if the file did not give one.
            var match = code.Length > 0
                ? products.FirstOrDefault(p => p.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
                : products.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A barcode stored on another product is an error, but the product this row updates
            // may keep its own. With no match, match?.Id is null, so any holder counts.
            if (barcode.Length > 0)
            {
                var holder = products.FirstOrDefault(p =>
                    (p.Barcode ?? "").Equals(barcode, StringComparison.OrdinalIgnoreCase));
                if (holder is not null && holder.Id != match?.Id)
                    problems.Add($"Barcode {barcode} already belongs to {holder.Code} {holder.Name}.");
            }

            // Links.
            var cat = v.Has("category")
                ? cats.FirstOrDefault(c => c.Name.Equals(v.Get("category"), StringComparison.OrdinalIgnoreCase))
                : null;
            // An absent category leaves cat null without a problem; only a category that is given
            // but not found is reported.
            if (v.Has("category") && cat is null)
                problems.Add($"There is no category \"{v.Get("category")}\" (add it in Lists › Categories, or leave it empty).");
            var brand = v.Has("brand")
                ? brands.FirstOrDefault(b => b.Name.Equals(v.Get("brand"), StringComparison.OrdinalIgnoreCase))
                : null;
            if (v.Has("brand") && brand is null)
                problems.Add($"There is no brand \"{v.Get("brand")}\" (add it in Lists › Brands, or leave it empty).");

            // Facts.
            var hsError = ImportFormats.HsCode(v.Get("hscode"), out var hs);
            // Each format check returns an error text or null, so every failing column adds its
            // own problem and the row keeps being checked.
            if (hsError is not null) problems.Add(hsError);
            var unitError = ImportFormats.Unit(v.Get("unit"), unitNames);
            if (unitError is not null) problems.Add(unitError);

            // Number reports an unreadable value as a problem; the results are nullable, which
            // lets an empty column stay null for the ?? fallbacks below.
            var sale = Number(v, "saleprice", "Sale price", problems);
            var cost = Number(v, "costprice", "Cost price", problems);
            var qty = Number(v, "openingqty", "Opening qty", problems);
            var rate = Number(v, "openingrate", "Opening rate", problems);

            string? taxRate = null;
            if (v.Has("taxrate"))
            {
                // The trailing percent sign and spaces are dropped, so "18 %" and "18" read the
                // same.
                var t = v.Get("taxrate").Trim().TrimEnd('%').Trim();
                // A value below 1 written with a leading "0." counts as a share: "0.18" becomes 18
                // and is kept as "18%". "17.5" stays "17.5%", and "0" and "1" are not scaled;
                // values outside 0 to 100 fall to the error.
                if (Key(t) == "exempt") taxRate = "Exempt";
                else if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var tax)
                    && tax is >= 0 and <= 100)
                    taxRate = (tax < 1 && tax > 0 && t.StartsWith("0.") ? tax * 100 : tax)
                        .ToString("0.##", CultureInfo.InvariantCulture) + "%";
                else
                    problems.Add($"Sales tax \"{v.Get("taxrate")}\" should be a percentage like 18, or Exempt.");
            }
            // taxRate is passed by reference, so the value used for the message and the save is
            // the one left after this call.
            var saleType = SaleTypeFor(v.Get("saletype"), ref taxRate, problems);

            // Without a warehouse column the earliest-created warehouse is used; a named warehouse
            // must exist.
            var warehouse = v.Has("warehouse")
                ? whs.FirstOrDefault(w => w.Name.Equals(v.Get("warehouse"), StringComparison.OrdinalIgnoreCase))
                : whs.FirstOrDefault();
            if (v.Has("warehouse") && warehouse is null)
                problems.Add($"There is no warehouse \"{v.Get("warehouse")}\".");
            // Only a positive quantity needs a warehouse; a row with no quantity or zero quantity
            // passes without one.
            if (qty > 0 && warehouse is null)
                problems.Add("Opening stock needs a warehouse: add one in Lists › Warehouses first.");

            // The label prefers the file's code, then the matched product's code. For a new row
            // with only the name "Widget", Trim turns " Widget" into "Widget".
            var row = Row(line, $"{(code.Length > 0 ? code : match?.Code)} {name}".Trim(), problems);
            plan.Rows.Add(row);
            // Rows with errors stay in the plan for display but get no Run action, so nothing is
            // saved for them.
            if (row.Status == ImportRowStatus.Error) continue;

            var unit = v.OrNull("unit")?.ToUpperInvariant();
            // What the row says, for the save: the same values whether it adds or updates.
            var creation = new NewProductRow
            {
                sheetRow = (line, v), name = name,
                category = cat is null ? null : new NamedLink(cat.Id, cat.Name),
                brand = brand is null ? null : new NamedLink(brand.Id, brand.Name),
                cost = cost, sale = sale, hsCode = hs, taxRate = taxRate, unit = unit, saleType = saleType, qty = qty,
            };

            // A match is acted on only for rows without errors; _existing decides between leaving
            // the product alone and updating it.
            if (match is not null)
            {
                if (_existing == ExistingRecords.Skip)
                {
                    row.Status = ImportRowStatus.Skip;
                    row.Message = $"Already in LORNELOR as {match.Code} {match.Name}.";
                    continue;
                }
                // Updates never post opening stock, so the message warns when the file gave a
                // quantity.
                row.Status = ImportRowStatus.Update;
                row.Message = $"Updates {match.Code} {match.Name}." +
                              (qty > 0 ? " Opening stock is not changed for a product already in LORNELOR." : "");
                // The save goes through the product command, which reads the product again when
                // the plan runs: it may have been deleted since planning, and that row then fails.
                // Only values the file supplies overwrite the stored ones.
                var update = new ExistingProductUpdate { m = match, creation = creation };
                // The lambda captures update, so the work waits until the plan is run with a
                // context.
                row.Run = async ctx => await update.UpdateProductAsync(ctx);
                continue;
            }

            // New: a shelf, and an opening balance if it has quantity.
            var newCode = code.Length > 0 ? code : NextCode();
            // Recording the file's code stops a later NextCode call from generating the same code.
            if (code.Length > 0) takenCodes.Add(Key(code));

            row.Status = ImportRowStatus.Ready;
            // Posts marks new rows that will also book opening stock.
            row.Posts = qty > 0;
            // When neither the file nor SaleTypeFor set a rate, the message shows 18%.
            row.Message = $"New product {newCode}, {saleType.ScenarioId} {saleType.SaleType} at " +
                          (taxRate ?? "18%") + "." +
                          (row.Posts ? $" Opening stock {qty:0.##} in {warehouse!.Name}." : "");
            // Opening stock is valued at the opening rate, else the cost price, else zero: with no
            // rate and a cost of 120, it is 120.
            var openingRate = rate ?? cost ?? 0m;
            var whId = warehouse?.Id;
            creation.newCode = newCode;
            creation.whId = whId;
            creation.openingRate = openingRate;
            // The product command creates the product and, with quantity, its opening stock.
            row.Run = async ctx => await creation.CreateProductAsync(ctx);
        }

        // Each call advances next, even past numbers that are taken. With next at 7 and P-7 taken,
        // it returns P-8 and leaves next at 9. The code comes from ProductCodeSuggester.Format.
        string NextCode()
        {
            while (true)
            {
                var candidate = ProductCodeSuggester.Format(next);
                next += 1;
                // HashSet.Add returns false for a key already taken, so the loop moves on to the
                // next number.
                if (takenCodes.Add(Key(candidate))) return candidate;
            }
        }
    }
}
