using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// Gets the next free document number under a company's voucher series. Every check ignores the query filters,
/// so a number used anywhere in the company counts as taken.
/// </summary>
public static class DocumentNumbers
{
    /// <summary>Prefix the supplier debit note number carries when no series is set for it.</summary>
    public const string SupplierDebitNotePrefix = "SDN";

    /// <summary>The next free number under a series: one past the largest already used.</summary>
    public static string NextInSeries(VoucherOptions series, IReadOnlyCollection<string> numbers)
    {
        // Numbers that differ only in letter case count as the same number, so they are skipped
        // too.
        var used = numbers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // NumberIn gives no figure for a number outside the series, and with none at all Max is
        // null, so the series starts at 1. Figures 7 and 12 give 13.
        var n = numbers.Select(series.NumberIn).Max().GetValueOrDefault() + 1;
        while (used.Contains(series.Format(n))) n++;
        return series.Format(n);
    }

    /// <summary>
    /// The next invoice number for a sale. With automatic numbering off, a number typed beside a sale saves as that
    /// number; otherwise the series of the sale's warehouse is used when one is set, else the company's own series.
    /// Services can keep a series of their own.
    /// </summary>
    public static async Task<Result<string>> NextSalesInvoiceAsync(IApplicationDbContext context, Lornelor.Domain.Entities.Company company, string? typed, CancellationToken cancellationToken, Guid? warehouseId = null, bool services = false)
    {
        var options = CompanyOptions.Parse(company.SettingsJson);
        var n = options.InvoiceNumbering;

        // The service series comes before a typed number, so a number typed beside a service sale
        // is not used while that series is on.
        if (services && n.ServiceSeries)
            return Result.Success(await DispensedAsync(n.ServiceNumbers));

        // With automatic numbering on, a typed number is ignored.
        if (!n.AutoNumber && !string.IsNullOrWhiteSpace(typed))
        {
            var number = typed.Trim();
            // The 40-character limit applies to the trimmed number.
            if (number.Length > 40) return Result.Failure<string>("An invoice number can be up to 40 characters.");
            if (await context.SalesInvoices.IgnoreQueryFilters().AnyAsync(i => i.CompanyId == company.Id && i.InvoiceNumber == number, cancellationToken))
                return Result.Failure<string>($"Invoice number {number} is already used. Type another number.");
            return Result.Success(number);
        }

        // A branch series is used only when the feature is on, the warehouse id as text has an
        // entry, and that entry has a prefix. Failing any of these, the company series is used.
        if (warehouseId is { } w && options.Features.BranchInvoiceSeries
            && options.BranchSeries?.GetValueOrDefault(w.ToString()) is { } series
            && !string.IsNullOrWhiteSpace(series.Prefix))
            return Result.Success(await DispensedAsync(series));

        // The series figure can land on a number that has already been given out; such a number is skipped
        // rather than given twice.
        for (var tries = 0; tries < 10000; tries++)
        {
            var number = company.GetNextInvoiceNumber(n.Suffix);

            if (!await context.SalesInvoices.IgnoreQueryFilters().AnyAsync(i => i.CompanyId == company.Id && i.InvoiceNumber == number, cancellationToken))
                return Result.Success(number);
        }
        // This is reached only after 10000 numbers in a row came back taken.
        return Result.Failure<string>("Could not find a free invoice number. Check the next number in Voucher Configuration.");

        // The next number an invoice is given under a series: its prefix, then one past the largest number already
        // put under it, skipping any number that is taken.
        async Task<string> DispensedAsync(BranchSeries series)
        {
            // The prefix is trimmed so spaces around it in the settings still match the stored
            // numbers.
            var start = series.Prefix.Trim();
            var numbers = await context.SalesInvoices.IgnoreQueryFilters()
                .Where(i => i.CompanyId == company.Id && i.InvoiceNumber.StartsWith(start)).Select(i => i.InvoiceNumber).ToListAsync(cancellationToken);
            var taken = numbers.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only numbers starting with the prefix are read, and the same rule as NextInSeries
            // applies: figures 3 and 9 give 10, and none gives 1.
            var next = numbers.Select(series.NumberIn).Max().GetValueOrDefault() + 1;
            while (taken.Contains(series.Format(next))) next++;
            return series.Format(next);
        }
    }

    /// <summary>
    /// The next purchase number for a registered bill. With automatic numbering off, a typed number is kept as
    /// typed once it is known to be unused; otherwise a number is taken from the company's purchase series,
    /// skipping any already used.
    /// </summary>
    public static async Task<Result<string>> NextPurchaseInvoiceAsync(IApplicationDbContext context, Lornelor.Domain.Entities.Company company, string? typed, CancellationToken cancellationToken)
    {
        var options = CompanyOptions.Parse(company.SettingsJson);
        var p = options.Purchase;

        if (!p.AutoNumber && !string.IsNullOrWhiteSpace(typed))
        {
            var number = typed.Trim();
            if (number.Length > 40) return Result.Failure<string>("A purchase number can be up to 40 characters.");
            if (await context.PurchaseInvoices.IgnoreQueryFilters().AnyAsync(i => i.CompanyId == company.Id && i.DocumentNumber == number, cancellationToken))
                return Result.Failure<string>($"Purchase number {number} is already used. Type another number.");
            return Result.Success(number);
        }

        // As with invoices: a number the books have already been put under is skipped.
        for (var tries = 0; tries < 10000; tries++)
        {
            // Digits and Suffix come from the purchase settings on every try.
            var number = company.GetNextPurchaseNumber(p.Digits, p.Suffix);
            if (!await context.PurchaseInvoices.IgnoreQueryFilters().AnyAsync(i => i.CompanyId == company.Id && i.DocumentNumber == number, cancellationToken))
                return Result.Success(number);
        }
        return Result.Failure<string>("Could not find a free purchase number. Check the next number in Voucher Configuration.");
    }

    /// <summary>Next goods-received note number. GRN-00001 style.</summary>
    public static async Task<string> NextGrnAsync(IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken)
    {
        // How many notes there already are is a count, not the last number, so this runs past a number some other
        // note is sitting on rather than handing it to this one as well.
        var next = await context.GoodsReceivedNotes.IgnoreQueryFilters().CountAsync(g => g.CompanyId == companyId, cancellationToken) + 1;

        // There is no limit on tries here; the loop stops only on a free number.
        while (true)
        {
            // D5 pads to five digits but never cuts, so 123456 gives GRN-123456.
            var number = $"GRN-{next:D5}";
            if (!await context.GoodsReceivedNotes.IgnoreQueryFilters().AnyAsync(g => g.CompanyId == companyId && g.DocumentNumber == number, cancellationToken))
                return number;
            next++;
        }
    }

    /// <summary>Next goods-dispatch note number. GDN-00001 style.</summary>
    public static async Task<string> NextGdnAsync(IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken)
    {
        // How many notes there already are is a count, not the last number, so this runs past a number some other
        // note is sitting on rather than handing it to this one as well.
        var next = await context.GoodsDispatchNotes.IgnoreQueryFilters().CountAsync(g => g.CompanyId == companyId, cancellationToken) + 1;

        while (true)
        {
            // D5 pads to five digits but never cuts, so 123456 gives GDN-123456.
            var number = $"GDN-{next:D5}";
            if (!await context.GoodsDispatchNotes.IgnoreQueryFilters().AnyAsync(g => g.CompanyId == companyId && g.DocumentNumber == number, cancellationToken))
                return number;
            next++;
        }
    }

    /// <summary>
    /// Next supplier debit note number. Figured off the series the debit note settings keep, when one is set;
    /// left unset it falls back on one past however many SDN- debit notes there already are, skipping any number
    /// that is already taken.
    /// </summary>
    public static async Task<string> NextDebitNoteAsync(IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken)
    {
        // A null page means no series is set for debit notes.
        var page = (await CompanyOptions.LoadAsync(context, companyId, cancellationToken)).SupplierDebitNotePage;
        if (page != null)
        {
            // Every debit note of the company is read, whatever its prefix; NextInSeries takes
            // figures only from those that fit the series.
            var numbers = await context.SupplierDebitNotes.IgnoreQueryFilters()
                .Where(n => n.CompanyId == companyId).Select(n => n.DocumentNumber).ToListAsync(cancellationToken);
            return NextInSeries(page, numbers);
        }

        // Only the notes raised under the SDN- prefix are counted; a number someone is already sitting on is skipped.
        var next = await context.SupplierDebitNotes.IgnoreQueryFilters().CountAsync(n => n.CompanyId == companyId && n.DocumentNumber.StartsWith("SDN-"), cancellationToken) + 1;
        while (true)
        {
            // The prefix matches the "SDN-" counted above, so the count and the numbers made
            // agree.
            var number = $"{SupplierDebitNotePrefix}-{next:D5}";
            if (!await context.SupplierDebitNotes.IgnoreQueryFilters().AnyAsync(n => n.CompanyId == companyId && n.DocumentNumber == number, cancellationToken))
                return number;
            next++;
        }
    }
}
