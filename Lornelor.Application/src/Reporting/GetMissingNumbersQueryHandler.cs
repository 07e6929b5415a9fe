/*
 * Finds gaps in the serial numbering of a company's sales invoices, purchase bills, vouchers and
 * credit notes. Handle checks the tenant and the report gate, sets the date range, collects the
 * known suffixes, then loads each document type's numbers and dates and passes them to Gaps. Gaps
 * splits each number with Parse into prefix, serial, digit width and suffix, groups the numbers by
 * prefix and suffix, and yields one row per run of absent serials. All rows go into one list in
 * document-type order.
 */
using System.Text.RegularExpressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

public sealed partial class GetMissingNumbersQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetMissingNumbersQuery, Result<IReadOnlyList<MissingNumberRowDto>>>
{
    /// <summary>
    /// A lazy prefix is followed by 1 to 18 trailing digits, so the serial always fits a long. For
    /// example, "INV-0042" gives the prefix "INV-" and the digits "0042".
    /// </summary>
    [GeneratedRegex(@"^(.*?)(\d{1,18})$")]
    private static partial Regex Numbered();

    public async Task<Result<IReadOnlyList<MissingNumberRowDto>>> Handle(GetMissingNumbersQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<MissingNumberRowDto>>();

        if (ReportGate.Refuses("MissingNumbers", "Missing Numbers") is { } refused)
            return Result.Failure<IReadOnlyList<MissingNumberRowDto>>(refused);

        // The start date comes from the gate and the end date from the request. Either may be
        // null, meaning no bound on that side, and both are compared as dates only.
        var from = (await ReportGate.FromAsync(db, companyId, request.FromDate, ct))?.Date;
        var to = request.ToDate?.Date;

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        // Suffixes are sorted longest first, so Parse strips a long suffix before a shorter one
        // that it ends with. Blank suffixes are dropped and duplicates are removed.
        var suffixes = new[] { options.InvoiceNumbering.Suffix, options.Purchase.Suffix }
            .Concat(options.BranchSeries?.Values.Select(b => b.Suffix) ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct()
            .OrderByDescending(s => s.Length).ToList();

        var rows = new List<MissingNumberRowDto>();
        // Gaps is an iterator, and AddRange runs it at once, so rows come out per document type in
        // call order.
        void Scan(string document, IEnumerable<Doc> docs) =>
            rows.AddRange(Gaps(document, docs, suffixes, from, to));

        // Documents whose number does not parse have nothing to gap over and are skipped in Gaps.
        var invoices = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted)
            .Select(i => new { i.InvoiceNumber, i.InvoiceDate }).ToListAsync(ct);
        Scan("Sales invoice", invoices.Select(i => new Doc(i.InvoiceNumber, i.InvoiceDate)));

        var bills = await db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted)
            .Select(i => new { i.DocumentNumber, i.InvoiceDate }).ToListAsync(ct);
        Scan("Purchase bill", bills.Select(i => new Doc(i.DocumentNumber, i.InvoiceDate)));

        var vouchers = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsDeleted)
            .Select(v => new { v.VoucherNumber, v.VoucherDate }).ToListAsync(ct);
        Scan("Voucher", vouchers.Select(v => new Doc(v.VoucherNumber, v.VoucherDate)));

        var creditNotes = await db.CustomerCreditNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted)
            .Select(n => new { n.DocumentNumber, n.CreditDate }).ToListAsync(ct);
        Scan("Credit note", creditNotes.Select(n => new Doc(n.DocumentNumber, n.CreditDate)));

        return Result.Success<IReadOnlyList<MissingNumberRowDto>>(rows);
    }

    private sealed record Doc(string Number, DateTime Date);

    private static (string Series, long Number, int Width, string Suffix)? Parse(string number, IReadOnlyList<string> suffixes)
    {
        var text = number.Trim();
        // Numbers containing a parenthesis are never parsed, so they take no part in any gap.
        if (text.Contains('(')) return null;

        // A suffix counts only if text remains before it, and the match ignores case. With the
        // suffix "/B", "INV-0042/b" becomes "INV-0042" and keeps "/B" as listed.
        var suffix = suffixes.FirstOrDefault(s => text.Length > s.Length
            && text.EndsWith(s, StringComparison.OrdinalIgnoreCase)) ?? "";
        if (suffix.Length > 0) text = text[..^suffix.Length];

        var match = Numbered().Match(text);
        return match.Success && long.TryParse(match.Groups[2].Value, out var n)
            ? (match.Groups[1].Value, n, match.Groups[2].Length, suffix)
            : null;
    }

    private static IEnumerable<MissingNumberRowDto> Gaps(string document, IEnumerable<Doc> docs,
        IReadOnlyList<string> suffixes, DateTime? from, DateTime? to)
    {
        var scanned = docs.Select(d => new { d, parsed = Parse(d.Number, suffixes) })
            .Where(x => x.parsed is not null)
            .Select(x => new { x.d.Date, x.parsed!.Value.Series, x.parsed.Value.Number, x.parsed.Value.Width, x.parsed.Value.Suffix });

        // Documents share a series only when prefix and suffix match exactly, while ordering by
        // prefix ignores case.
        foreach (var series in scanned.GroupBy(x => (x.Series, x.Suffix))
                     .OrderBy(g => g.Key.Series, StringComparer.OrdinalIgnoreCase))
        {
            // The documents in the range set the first and last serial; any document of the
            // series between those serials counts as used, whatever its date.
            var inRange = series.Where(x => (from is null || x.Date.Date >= from) && (to is null || x.Date.Date <= to)).ToList();
            if (inRange.Count == 0) continue;

            var first = inRange.Min(x => x.Number);
            var last = inRange.Max(x => x.Number);
            // The width is the narrowest serial in the series, so if "A7" and "A0010" coexist,
            // gaps print without padding.
            var width = series.Min(x => x.Width);
            // Used serials are drawn from the whole series rather than only the date range, and
            // repeats collapse.
            var used = series.Where(x => x.Number >= first && x.Number <= last)
                .Select(x => x.Number).Distinct().OrderBy(n => n).ToList();

            string Format(long n) => series.Key.Series + n.ToString().PadLeft(width, '0') + series.Key.Suffix;

            var previous = first;
            // The loop walks the sorted serials starting from first. For used serials 3, 4 and 7,
            // it yields one row from 5 to 6 with a count of 2.
            foreach (var n in used.Skip(1))
            {
                if (n > previous + 1)
                    yield return new MissingNumberRowDto(document, series.Key.Series + series.Key.Suffix,
                        Format(previous + 1), Format(n - 1), n - previous - 1);
                previous = n;
            }
        }
    }
}
