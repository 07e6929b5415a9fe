using System.Globalization;
using System.Reflection;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// The lists a business can download, and how one list's rows become a page of text columns.
/// </summary>
public static class DataExport
{
    /// <summary>
    /// Every list on offer, by the key <see cref="GetDataExportQuery"/> names. Master lists come
    /// whole; documents and their lines come one month at a time.
    /// </summary>
    public static IReadOnlyList<DataExportTable> Tables { get; } =
    [
        new("items", "Items", false),
        new("services", "Services", false),
        new("warehouses", "Warehouses", false),
        new("stock", "Stock in hand", false),
        new("accounts", "Chart of accounts", false),
        new("customers", "Customers", false),
        new("suppliers", "Suppliers", false),
        new("sales-invoices", "Sales invoices", true),
        new("sales-invoice-lines", "Sales invoice lines", true),
        new("credit-notes", "Credit notes", true),
        new("credit-note-lines", "Credit note lines", true),
        new("customer-returns", "Customer returns", true),
        new("customer-return-lines", "Customer return lines", true),
        new("purchase-invoices", "Purchase bills", true),
        new("purchase-invoice-lines", "Purchase bill lines", true),
        new("debit-notes", "Debit notes", true),
        new("debit-note-lines", "Debit note lines", true),
        new("supplier-returns", "Supplier returns", true),
        new("supplier-return-lines", "Supplier return lines", true),
        new("receipts", "Receipts", true),
        new("payments", "Payments", true),
        new("vouchers", "Vouchers", true),
        new("voucher-lines", "Voucher lines", true),
        new("journal", "Journal entries", true),
        new("journal-lines", "Journal entry lines", true),
    ];

    /// <summary>Bookkeeping the system keeps on every row, which says nothing about the business.</summary>
    private static readonly HashSet<string> Internal = new(StringComparer.Ordinal)
    {
        "IsDeleted", "SyncStatus", "DomainEvents", "DeviceId", "CompanyId", "RowVersion",
    };

    /// <summary>
    /// One page: first the <paramref name="extra"/> columns, in the order given, then each plain
    /// value of <typeparamref name="T"/> (text, numbers, dates, yes/no, ids) except those in
    /// <paramref name="skip"/>. Amounts show at least the business's own decimal places; dates are
    /// written year first so a spreadsheet sorts them.
    /// </summary>
    public static async Task<DataExportPageDto> PageAsync<T>(
        IApplicationDbContext db,
        IReadOnlyList<T> rows,
        CancellationToken ct,
        ISet<string>? skip = null,
        params (string Title, Func<T, object?> Value)[] extra)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(db, ct);
        var places = Math.Clamp(company?.DecimalPlaces ?? 2, 0, 6);
        var amount = places == 0 ? "0.######" : "0." + new string('0', places) + "####";

        var properties = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsPlain(p.PropertyType)
                        && !Internal.Contains(p.Name) && (skip is null || !skip.Contains(p.Name)))
            .ToList();

        var columns = extra.Select(e => e.Title).Concat(properties.Select(p => p.Name)).ToList();
        var kinds = extra.Select(e => rows.Count == 0 ? "text" : KindOf(e.Value(rows[0])?.GetType()))
            .Concat(properties.Select(p => KindOf(p.PropertyType)))
            .ToList();

        var lines = new List<IReadOnlyList<string>>(rows.Count);
        foreach (var row in rows)
        {
            var cells = new List<string>(columns.Count);
            cells.AddRange(extra.Select(e => Text(e.Value(row), amount)));
            cells.AddRange(properties.Select(p => Text(p.GetValue(row), amount)));
            lines.Add(cells);
        }

        return new DataExportPageDto(columns, lines, kinds);
    }

    private static bool IsPlain(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
               || t == typeof(DateTimeOffset) || t == typeof(DateOnly) || t == typeof(TimeSpan) || t == typeof(Guid);
    }

    private static string KindOf(Type? type)
    {
        var t = type is null ? null : Nullable.GetUnderlyingType(type) ?? type;
        if (t is null) return "text";
        if (t == typeof(bool)) return "yes/no";
        if (t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(DateOnly)) return "date";
        if (t == typeof(decimal) || t == typeof(double) || t == typeof(float)
            || (t.IsPrimitive && t != typeof(char))) return "number";
        return "text";
    }

    private static string Text(object? value, string amount) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "Yes" : "No",
        DateTime d => d.TimeOfDay == TimeSpan.Zero
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        decimal m => m.ToString(amount, CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
