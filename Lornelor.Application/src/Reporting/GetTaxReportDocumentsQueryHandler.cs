/*
 * Builds the per-document drill-down of a tax report. After a tenant check and a report-access
 * check, it loads line-level tax figures for sales or purchases in the date range and keeps the
 * lines whose scenario code or GST rate matches the requested key. It groups those lines by
 * document, reads each document's date, number and counterparty, and sums value, sales tax and
 * further tax per document.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetTaxReportDocumentsQueryHandler
    : IRequestHandler<GetTaxReportDocumentsQuery, Result<IReadOnlyList<TaxReportDocumentRowDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetTaxReportDocumentsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<TaxReportDocumentRowDto>>> Handle(GetTaxReportDocumentsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<TaxReportDocumentRowDto>>();
        var (viewCode, viewLabel) = request.ByScenario
            ? (request.Sales ? "SalesByScenario" : "PurchasesByScenario", request.Sales ? "Sales by FBR Scenario" : "Purchases by FBR Scenario")
            : ("SalesByTaxRate", "Sales by GST Rate");
        // A non-null refusal from the gate returns a failure before any data is read.
        if (ReportGate.Refuses(viewCode, viewLabel) is { } refusal)
            return Result.Failure<IReadOnlyList<TaxReportDocumentRowDto>>(refusal);

        // The start date for the line query is resolved by the gate from the company and the
        // request, so it may differ from request.FromDate.
        var fromDate = await ReportGate.FromAsync(_db, companyId, request.FromDate, ct);
        var lines = request.Sales
            ? await ReportLineTaxes.SalesAsync(_db, companyId, fromDate, request.ToDate, ct)
            : await ReportLineTaxes.PurchasesAsync(_db, companyId, fromDate, request.ToDate, ct);

        var key = request.Key.Trim();
        // Scenario matching trims and ignores case, and lines with a blank scenario match only the
        // key "—". For rates, "none" selects untaxed lines; otherwise the rate is formatted with
        // at most two decimals in invariant culture, so 17.50 matches "17.5" but not "17.50".
        var matched = lines.Where(l => request.ByScenario
                ? (string.IsNullOrWhiteSpace(l.ScenarioId) ? "—" : l.ScenarioId.Trim().ToUpperInvariant()) == key.ToUpperInvariant()
                : key == "none" ? !l.Taxed : l.Taxed && l.RatePercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) == key)
            .ToList();
        var groups = matched.GroupBy(l => l.DocumentId).ToList();
        var ids = groups.Select(g => g.Key).ToList();

        // Kokët e dokumenteve: data, numri dhe klienti/furnitori.
        Dictionary<Guid, (DateTime Date, string Number, string Counterparty)> heads;
        if (request.Sales)
        {
            var invoices = await _db.SalesInvoices.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.InvoiceDate, i.InvoiceNumber, i.CustomerName })
                .ToListAsync(ct);
            heads = invoices.ToDictionary(i => i.Id, i => (i.InvoiceDate, i.InvoiceNumber, i.CustomerName));
        }
        else
        {
            var invoices = await _db.PurchaseInvoices.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.InvoiceDate, i.DocumentNumber, i.SupplierId })
                .ToListAsync(ct);
            // Supplier names come from a second query over the distinct supplier ids. An id with
            // no supplier row shows as "Supplier".
            var supplierIds = invoices.Select(i => i.SupplierId).Distinct().ToList();
            var names = await _db.Suppliers.AsNoTracking()
                .Where(s => supplierIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
            heads = invoices.ToDictionary(i => i.Id, i => (i.InvoiceDate, i.DocumentNumber,
                Counterparty: names.GetValueOrDefault(i.SupplierId) ?? "Supplier"));
        }

        var rows = groups.Select(g =>
            {
                // A document missing from heads gets the default date and null number and
                // counterparty, which become empty strings.
                var (date, number, counterparty) = heads.GetValueOrDefault(g.Key);
                return new TaxReportDocumentRowDto(g.Key, date, number ?? "", counterparty ?? "",
                    Math.Round(g.Sum(l => l.Value), 2), Math.Round(g.Sum(l => l.SalesTax), 2), Math.Round(g.Sum(l => l.FurtherTax), 2));
            })
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.Number, StringComparer.Ordinal)
            .ToList();

        return Result.Success<IReadOnlyList<TaxReportDocumentRowDto>>(rows);
    }
}
