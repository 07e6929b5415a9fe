/*
 * Converts product data to CSV text for export, and parses imported CSV text into validated rows
 * plus row-numbered issues, without doing any file I/O. Export works in two steps: ToExportRow
 * builds the cells in Headers order, then Build escapes each cell and writes the header first.
 * Import works as a pipeline: SplitLines splits the text into quote-aware lines, SplitCsvLine
 * splits each line into cells, and MapHeaders resolves header aliases to column indexes. Each data
 * row is then checked for a code, a name, a repeated code, numbers, tax rate, unit, scenario and
 * active flag. A row with any issue becomes issues only; otherwise it becomes a ProductCsvRow
 * whose values each carry a flag saying whether their column exists.
 */
using System.Globalization;
using System.Text;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Reads and writes the product-import CSV.
///
/// Pure string-in / value-out: no I/O.
/// The accepted header is deliberately forgiving about names (Sale / SaleType / ScenarioId all resolve), numbers are
/// read in invariant culture first and then in the current culture (a "1,250.00" becomes 1250), and quoted commas
/// round-trip.
/// </summary>
public static class ProductCsv
{
    /// <summary>The export / required header, in column order.</summary>
    public static readonly string[] Headers =
        ["Code", "Name", "Barcode", "Description", "CostPrice", "SalePrice", "HsCode", "TaxRate", "UnitOfMeasure", "FbrScenario", "MinStock", "ReorderLevel", "Active"];

    /// <summary>Builds one export row for a product, in <see cref="Headers" /> order.</summary>
    public static IReadOnlyList<string> ToExportRow(ProductDto product) => [
        product.Code,
        product.Name,
        product.Barcode,
        product.Description,
        FormatDecimal(product.CostPrice),
        FormatDecimal(product.SalePrice),
        product.HsCode,
        product.TaxRate,
        product.UnitOfMeasure,
        product.SaleType,
        FormatDecimal(product.MinStock),
        FormatDecimal(product.ReorderLevel),
        product.IsActive ? "Yes" : "No"
    ];

    /// <summary>Renders an export document (header + rows) as CSV text.</summary>
    public static string Build(IEnumerable<IReadOnlyList<string>> rows)
    {
        var output = new StringBuilder();
        // The header always comes from Headers, so an export with no rows is still a valid
        // one-line file.
        output.AppendLine(string.Join(",", Headers.Select(Escape)));
        foreach (var row in rows)
        {
            output.AppendLine(string.Join(",", row.Select(Escape)));
        }
        return output.ToString();
    }

    /// <summary>Parses CSV text into clean rows + per-row issues.</summary>
    public static ProductCsvParseResult Parse(string csv)
    {
        // Collects issues from every row; valid rows are still returned alongside them, so callers
        // must check the issues.
        var issues = new List<ProductImportIssue>();
        // Problems with the whole file use row 0 and no code, which keeps them apart from numbered
        // data rows.
        if (string.IsNullOrWhiteSpace(csv))
        {
            return new ProductCsvParseResult([], [new ProductImportIssue(0, null, "The file is empty.")]);
        }

        // SplitLines keeps quoted line breaks inside one logical line, so one entry here is one
        // CSV record.
        var lines = SplitLines(csv);
        if (lines.Count == 0)
        {
            return new ProductCsvParseResult([], [new ProductImportIssue(0, null, "The file is empty.")]);
        }

        // The header goes through the same cell splitter as the data, so quoted header names are
        // also recognised.
        var header = SplitCsvLine(lines[0]);
        var map = MapHeaders(header);
        // Checks only whether the header has the column, not the cell value; this drives every
        // "column present" flag passed to ProductCsvRow.
        bool Has(ProductCsvColumn column) => map.ContainsKey(column);
        // Without both Code and Name no row can be identified, so parsing stops with a single
        // issue on row 1.
        if (!map.ContainsKey(ProductCsvColumn.Code) || !map.ContainsKey(ProductCsvColumn.Name))
        {
            issues.Add(new ProductImportIssue(1, null, "Header row must include Code and Name columns."));
            return new ProductCsvParseResult([], issues);
        }

        var rows = new List<ProductCsvRow>();
        // Maps each upper-cased code to the first row it appeared on; a code is recorded even if
        // that row later fails other checks.
        var seenCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < lines.Count; i++)
        {
            // Row numbers come from the logical line index, so skipped blank lines still count and
            // the numbers match the file's records.
            var rowNumber = i + 1;            // human-friendly: header is row 1
            var raw = lines[i];
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var cells = SplitCsvLine(raw);
            // Returns the trimmed cell, or empty when the column is absent or the row is short.
            // For example, with Code at index 4 and a three-cell row, Cell(Code) returns "".
            string Cell(ProductCsvColumn column) => map.TryGetValue(column, out var index) && index < cells.Count ? cells[index].Trim() : string.Empty;

            // Upper-casing makes "p-0001" and "P-0001" count as the same code for the duplicate
            // check and stores it in one form.
            var code = Cell(ProductCsvColumn.Code).ToUpperInvariant();
            var name = Cell(ProductCsvColumn.Name);
            // A row of only separators, such as ",,,", is skipped silently instead of being
            // reported as missing Code and Name.
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name) && cells.All(string.IsNullOrWhiteSpace))
            {
                continue;                     // trailing blank line
            }

            var rowIssues = new List<string>();
            if (string.IsNullOrWhiteSpace(code))
            {
                rowIssues.Add("Code is required.");
            }
            else if (seenCodes.TryGetValue(code, out var firstRow))
            {
                // Only later occurrences are flagged, and they point back to the first row, which
                // stays importable if it is otherwise valid.
                rowIssues.Add($"Product code already appears on row {firstRow}.");
            }
            else
            {
                seenCodes[code] = rowNumber;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                rowIssues.Add("Name is required.");
            }

            // Each number stays null when its column is absent or its cell is blank;
            // TryOptionalDecimal records its own issues, so its return value is not needed.
            decimal? cost = null, sale = null, minStock = null, reorder = null;
            if (Has(ProductCsvColumn.CostPrice))
            {
                TryOptionalDecimal(Cell(ProductCsvColumn.CostPrice), "CostPrice", rowIssues, out cost);
            }
            if (Has(ProductCsvColumn.SalePrice))
            {
                TryOptionalDecimal(Cell(ProductCsvColumn.SalePrice), "SalePrice", rowIssues, out sale);
            }
            if (Has(ProductCsvColumn.MinStock))
            {
                TryOptionalDecimal(Cell(ProductCsvColumn.MinStock), "MinStock", rowIssues, out minStock);
            }
            if (Has(ProductCsvColumn.ReorderLevel))
            {
                TryOptionalDecimal(Cell(ProductCsvColumn.ReorderLevel), "ReorderLevel", rowIssues, out reorder);
            }

            string? taxRate = null;
            if (Has(ProductCsvColumn.TaxRate))
            {
                var rawTaxRate = Cell(ProductCsvColumn.TaxRate);
                if (string.IsNullOrWhiteSpace(rawTaxRate))
                {
                    // The "18%" default applies only when the TaxRate column exists but the cell
                    // is blank; an absent column leaves null.
                    taxRate = "18%";
                }
                else if (FbrTaxRates.TryCanonical(rawTaxRate, out var canonical))
                {
                    taxRate = canonical;
                }
                else
                {
                    rowIssues.Add($"TaxRate '{rawTaxRate}' is not a valid FBR rate (e.g. 18%).");
                }
            }

            string? unitOfMeasure = null;
            if (Has(ProductCsvColumn.UnitOfMeasure))
            {
                var rawUnit = Cell(ProductCsvColumn.UnitOfMeasure);
                if (string.IsNullOrWhiteSpace(rawUnit))
                {
                    // The default unit is used only for a blank cell in a present column, the same
                    // rule as TaxRate.
                    unitOfMeasure = "Numbers, pieces, units";
                }
                else if (FbrUnitsOfMeasure.TryCanonical(rawUnit, out var canonical))
                {
                    unitOfMeasure = canonical;
                }
                else
                {
                    rowIssues.Add($"UnitOfMeasure '{rawUnit}' is not an FBR unit of measure.");
                }
            }

            string? scenario = null;
            if (Has(ProductCsvColumn.FbrScenario))
            {
                var rawScenario = Cell(ProductCsvColumn.FbrScenario);
                if (string.IsNullOrWhiteSpace(rawScenario))
                {
                    scenario = "SN001";
                }
                else
                {
                    // Resolve returning null rejects the value; otherwise its ScenarioId is stored
                    // instead of the raw text.
                    var resolved = FbrScenarios.Resolve(rawScenario);
                    if (resolved is null)
                    {
                        rowIssues.Add($"FbrScenario '{rawScenario}' is not valid. Use SN001–SN028.");
                    }
                    else
                    {
                        scenario = resolved.ScenarioId;
                    }
                }
            }

            bool? active = null;
            if (Has(ProductCsvColumn.Active))
            {
                var rawActive = Cell(ProductCsvColumn.Active);
                if (string.IsNullOrWhiteSpace(rawActive))
                {
                    // A blank Active cell means active; any text other than the accepted yes/no
                    // tokens is an issue.
                    active = true;
                }
                else if (TryParseActive(rawActive, out var parsedActive))
                {
                    active = parsedActive;
                }
                else
                {
                    rowIssues.Add($"Active '{rawActive}' must be Yes or No.");
                }
            }

            // Any single issue rejects the whole row, and each message becomes its own entry,
            // tagged with the code when there is one.
            if (rowIssues.Count > 0)
            {
                foreach (var issue in rowIssues)
                {
                    issues.Add(new ProductImportIssue(rowNumber, string.IsNullOrWhiteSpace(code) ? null : code, issue));
                }
                continue;
            }

            // Each optional value is paired with its column-present flag, so a null with true
            // means "blank cell" and a null with false means "column not in the file".
            rows.Add(new ProductCsvRow(
                rowNumber,
                code,
                name.Trim(),
                Has(ProductCsvColumn.Barcode) ? NullIfEmpty(Cell(ProductCsvColumn.Barcode)) : null,
                Has(ProductCsvColumn.Barcode),
                Has(ProductCsvColumn.Description) ? NullIfEmpty(Cell(ProductCsvColumn.Description)) : null,
                Has(ProductCsvColumn.Description),
                cost,
                Has(ProductCsvColumn.CostPrice),
                sale,
                Has(ProductCsvColumn.SalePrice),
                Has(ProductCsvColumn.HsCode) ? NullIfEmpty(Cell(ProductCsvColumn.HsCode)) : null,
                Has(ProductCsvColumn.HsCode),
                taxRate,
                Has(ProductCsvColumn.TaxRate),
                unitOfMeasure,
                Has(ProductCsvColumn.UnitOfMeasure),
                scenario,
                Has(ProductCsvColumn.FbrScenario),
                minStock,
                Has(ProductCsvColumn.MinStock),
                reorder,
                Has(ProductCsvColumn.ReorderLevel),
                active,
                Has(ProductCsvColumn.Active)));
        }

        // This covers a header-only file or one with only blank rows; it is skipped when rows
        // failed, because their issues already explain the result.
        if (rows.Count == 0 && issues.Count == 0)
        {
            issues.Add(new ProductImportIssue(0, null, "No product rows were found under the header."));
        }

        return new ProductCsvParseResult(rows, issues);
    }

    /// <summary>Maps recognised header names to their column index, in any order; the first occurrence wins.</summary>
    private static Dictionary<ProductCsvColumn, int> MapHeaders(IReadOnlyList<string> cells)
    {
        // Unrecognised headers are ignored. With both "Sale" and "Price" headers, both map to
        // SalePrice and the leftmost index is kept.
        var map = new Dictionary<ProductCsvColumn, int>();
        for (var i = 0; i < cells.Count; i++)
        {
            var column = NormalizeHeader(cells[i]);
            if (column is null)
            {
                continue;
            }

            if (!map.ContainsKey(column.Value))
            {
                map[column.Value] = i;
            }
        }
        return map;
    }

    private static ProductCsvColumn? NormalizeHeader(string header)
    {
        // Lower-cases the header and drops every non-letter, non-digit character, so "Sale Price",
        // "sale_price" and "SALE-PRICE" all become "saleprice".
        var key = new string([.. header.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit)]);
        return key switch
        {
            "code" or "productcode" => ProductCsvColumn.Code,
            "name" or "productname" or "product" => ProductCsvColumn.Name,
            "barcode" => ProductCsvColumn.Barcode,
            "desc" or "description" => ProductCsvColumn.Description,
            "cost" or "costprice" => ProductCsvColumn.CostPrice,
            "sale" or "saleprice" or "price" or "sellingprice" => ProductCsvColumn.SalePrice,
            "hscode" or "hs" => ProductCsvColumn.HsCode,
            "rate" or "taxrate" or "tax" => ProductCsvColumn.TaxRate,
            "unit" or "uom" or "unitofmeasure" => ProductCsvColumn.UnitOfMeasure,
            "fbrscenario" or "scenario" or "saletype" or "scenarioid" => ProductCsvColumn.FbrScenario,
            "minimumstock" or "minstock" => ProductCsvColumn.MinStock,
            "reorder" or "reorderlevel" => ProductCsvColumn.ReorderLevel,
            "active" or "status" or "isactive" => ProductCsvColumn.Active,
            "stock" or "totalstock" => null,   // ignored on import
            _ => null
        };
    }

    /// <summary>
    /// Blank text counts as success with a null value. Otherwise the invariant culture is tried
    /// before the current culture, so "1,250.00" parses to 1250 and only text invariant cannot read
    /// falls back.
    /// </summary>
    private static bool TryOptionalDecimal(string text, string field, List<string> issues, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // NumberStyles.Number allows surrounding whitespace, a leading or trailing sign, thousands
        // separators and a decimal point, but not currency symbols or exponents.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
        {
            // A negative number parses but is rejected, with its own message separate from the
            // "not a valid number" issue.
            if (parsed < 0)
            {
                issues.Add($"{field} cannot be negative.");
                return false;
            }
            value = parsed;
            return true;
        }
        issues.Add($"{field} '{text}' is not a valid number.");
        return false;
    }

    private static bool TryParseActive(string text, out bool value)
    {
        // The value is meaningful only when the method returns true; callers ignore it otherwise.
        value = true;
        switch (text.Trim().ToLowerInvariant())
        {
            // Tokens are compared after trimming and lower-casing, so "YES", " y " and "Active"
            // are all accepted.
            case "yes" or "y" or "true" or "1" or "active":
                value = true;
                return true;
            case "no" or "n" or "false" or "0" or "inactive":
                value = false;
                return true;
        }
        return false;
    }

    /// <summary>Splits text into lines (line breaks inside quoted cells stay in the line), tolerating BOM, CRLF, and CR-only files.</summary>
    private static List<string> SplitLines(string csv)
    {
        // Normalises CRLF and CR-only line endings to LF and drops a leading byte-order mark, so
        // the header's first name isn't polluted.
        var text = csv.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');
        var lines = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        foreach (var ch in text)
        {
            if (ch == '"')
            {
                // A doubled quote toggles the flag twice and leaves it unchanged, so escaped
                // quotes don't end the quoted section early.
                inQuotes = !inQuotes;
            }
            if (ch == '\n' && !inQuotes)
            {
                // TrimEnd also removes trailing spaces from an unquoted last cell.
                lines.Add(current.ToString().TrimEnd());
                current.Clear();
                continue;
            }
            current.Append(ch);
        }
        // The final segment is always added, so text ending in a newline yields an empty last
        // line, which Parse skips; the result never has fewer than one line.
        lines.Add(current.ToString().TrimEnd());
        return lines;
    }

    // RFC 4180-ish line split: cells may be quoted (with "" escaping internal quotes and commas allowed).
    internal static List<string> SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                // Inside quotes, "" adds one literal quote and skips its partner; a lone quote
                // closes the section.
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }
                continue;
            }

            // A quote opens a quoted section anywhere in a cell, and text after the closing quote
            // joins the same cell. For example, a"b,c"d becomes the single cell ab,cd.
            if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        // The last cell is always added, so "a," gives ["a", ""] and an empty line gives one empty
        // cell.
        cells.Add(current.ToString());
        return cells;
    }

    /// <summary>Escapes one CSV cell: quotes when it holds a comma, quote or newline, doubling internal quotes.</summary>
    private static string Escape(string value)
    {
        // A null cell is written as an empty field.
        var text = value ?? string.Empty;
        // For example, He said "hi" becomes "He said ""hi""", which SplitCsvLine reads back to the
        // original text.
        return text.Contains('"') || text.Contains(',') || text.Contains('\n') || text.Contains('\r')
            ? '"' + text.Replace("\"", "\"\"") + '"'
            : text;
    }

    /// <summary>
    /// Writes at most two decimals with '.' and no thousands separator: 10 becomes "10" and 3.456
    /// becomes "3.46". The invariant parse on import reads this back.
    /// </summary>
    private static string FormatDecimal(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank optional text becomes null; other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Parse output: clean rows (ready for a bulk creator) plus per-row issues.</summary>
public sealed record ProductCsvParseResult(
    IReadOnlyList<ProductCsvRow> Rows,
    IReadOnlyList<ProductImportIssue> Issues)
{
    /// <summary>
    /// True whenever any issue exists, including when valid rows were also parsed.
    /// </summary>
    public bool HasErrors => Issues.Count > 0;
}
