/*
 * Builds advance tax withholding certificates for the current company over a date range, one per
 * customer and tax section. Qualifying sales invoices are loaded once, narrowed in memory by the
 * optional customer and section filters, then grouped by customer and section. Each certificate
 * carries its invoices in order, monthly tax totals and the customer's identifiers. The company's
 * name, address and tax number head the result.
 */
using Lornelor.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public sealed class GetAdvanceTaxCertificatesQueryHandler
    : IRequestHandler<GetAdvanceTaxCertificatesQuery, Result<AdvanceTaxCertificates>>
{
    private readonly IApplicationDbContext context;

    public GetAdvanceTaxCertificatesQueryHandler(IApplicationDbContext context)
    {
        this.context = context;
    }

    public async Task<Result<AdvanceTaxCertificates>> Handle(GetAdvanceTaxCertificatesQuery request, CancellationToken ct)
    {
        // With no company in scope, the failure from TenantScope.MissingCompany is returned before
        // anything else runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<AdvanceTaxCertificates>();
        // Both bounds drop their time of day, so the range is compared as calendar dates.
        var from = request.From.Date;
        var to = request.To.Date;
        // Equal dates are allowed and give a one-day range.
        if (from > to) return Result.Failure<AdvanceTaxCertificates>("The 'from' date is after the 'to' date.");

        var company = await context.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure<AdvanceTaxCertificates>("Company not found.");

        // Only invoices with a customer and positive withheld tax are loaded, and the Uploaded,
        // External, Draft and Cancelled statuses are left out.
        var rows = await context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                && i.CustomerId != null
                && i.AdvanceTaxAmount > 0
                && i.InvoiceDate >= from && i.InvoiceDate <= to
                // Uploaded/External invoices are never withholding-eligible
                && i.Status != DocumentStatus.Uploaded
                && i.Status != DocumentStatus.External
                && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => new
            {
                i.Id, CustomerId = i.CustomerId!.Value, i.InvoiceDate, i.InvoiceNumber,
                i.AdvanceTaxSection, i.AdvanceTaxPercent, i.AdvanceTaxAmount,
                i.SubTotal, i.DiscountAmount, i.TaxAmount, i.FurtherTaxAmount, i.FedPayableAmount,
            })
            .ToListAsync(ct);

        // A null list means all customers, while an empty list leaves no rows. This filter runs in
        // memory on the loaded rows.
        if (request.CustomerIds is not null)
        {
            var wanted = request.CustomerIds.ToHashSet();
            rows = rows.Where(i => wanted.Contains(i.CustomerId)).ToList();
        }

        var lines = rows
            .Select(i => new
            {
                i.CustomerId,
                Section = AdvanceTax.ToCode(AdvanceTax.FromSavedInvoice(i.AdvanceTaxSection, i.AdvanceTaxPercent)) ?? "236G",
                Line = new AdvanceTaxInvoiceLine(i.Id, i.InvoiceDate, i.InvoiceNumber,
                    Math.Max(0m, i.SubTotal - i.DiscountAmount) + i.TaxAmount + i.FurtherTaxAmount + i.FedPayableAmount,
                    i.AdvanceTaxAmount, i.AdvanceTaxPercent),
            })
            .Where(x => request.Section is null || string.Equals(x.Section, request.Section, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var customerIds = lines.Select(l => l.CustomerId).Distinct().ToList();
        var customers = await context.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        var certificates = lines
            .GroupBy(l => (l.CustomerId, l.Section))
            .Where(g => customers.ContainsKey(g.Key.CustomerId))
            .Select(g =>
            {
                var c = customers[g.Key.CustomerId];
                // Ordinal order on the number breaks ties between invoices dated the same day.
                var invoices = g.Select(x => x.Line).OrderBy(l => l.Date).ThenBy(l => l.Number, StringComparer.Ordinal).ToList();
                var months = invoices
                    .GroupBy(l => new DateTime(l.Date.Year, l.Date.Month, 1))
                    .OrderBy(m => m.Key)
                    .Select(m => new AdvanceTaxMonth(m.Key, m.Sum(l => l.Tax)))
                    .ToList();

                return new AdvanceTaxCertificate(
                    c.Id,
                    c.Code,
                    c.Name,
                    // The single-line postal address; null when neither part is recorded.
                    Address: string.Join(", ", new[] { c.Address, c.City }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim())) is { Length: > 0 } address ? address : null,
                    Ntn: string.IsNullOrWhiteSpace(c.NTNCNIC) ? null : c.NTNCNIC.Trim(),
                    Cnic: string.IsNullOrWhiteSpace(c.Cnic) ? null : c.Cnic.Trim(),
                    Section: g.Key.Section,
                    From: from,
                    To: to,
                    Tax: invoices.Sum(l => l.Tax),
                    Gross: invoices.Sum(l => l.Gross),
                    Invoices: invoices,
                    Months: months);
            })
            .OrderBy(c => c.CustomerName, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.Section)
            .ToList();

        // Blank address parts are skipped, and the rest are trimmed and joined with commas.
        var branchParts = new[] { company.AddressLine1, company.AddressLine2, company.City }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()).ToList();

        return Result.Success(new AdvanceTaxCertificates(
            company.Name,
            CompanyAddress: branchParts.Count > 0 ? string.Join(", ", branchParts) : null,
            CompanyNtn: string.IsNullOrWhiteSpace(company.NTN) ? company.CNIC : company.NTN,
            From: from,
            To: to,
            Certificates: certificates));
    }
}
