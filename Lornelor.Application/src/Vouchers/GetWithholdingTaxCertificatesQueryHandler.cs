/*
 * Builds the data for withholding tax certificates for the current tenant's company over a date
 * range, returning the company's particulars and a sorted list of certificates. Handle checks the
 * tenant and the dates, loads the company, then collects certificates from three sources in turn:
 * income tax withheld on supplier payment vouchers, income tax deducted in posted payroll runs,
 * and sales tax withheld on supplier payment vouchers. Each source reads without tracking and
 * returns an empty list as soon as it finds nothing. All three sources share the static Months
 * helper to split a certificate's tax by calendar month.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Data for the withholding certificates: the company’s particulars plus, per
/// certificate, the supplier or employee, their tax identifiers, the section
/// and nature, and the amounts for the period.
/// </summary>
public sealed class GetWithholdingTaxCertificatesQueryHandler
    : IRequestHandler<GetWithholdingTaxCertificatesQuery, Result<WhtCertificates>>
{
    private readonly IApplicationDbContext _context;

    /// <summary>Section shown on salary certificates.</summary>
    public const string SalarySection = "149";

    /// <summary>Section shown on sales tax withholding certificates.</summary>
    public const string SalesTaxSection = "3(7)";

    public GetWithholdingTaxCertificatesQueryHandler(IApplicationDbContext context)
        => _context = context;

    public async Task<Result<WhtCertificates>> Handle(
        GetWithholdingTaxCertificatesQuery request, CancellationToken ct)
    {
        // Without a company in the tenant scope, the tenant-scope failure is returned before any
        // database work.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<WhtCertificates>();

        // The time of day is dropped from both bounds, and every later query compares against
        // these two values inclusively.
        var from = request.From.Date;
        var to = request.To.Date;
        // Equal dates are allowed and give a single-day period.
        if (from > to)
            return Result.Failure<WhtCertificates>("The 'from' date is after the 'to' date.");

        var company = await _context.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null)
            return Result.Failure<WhtCertificates>("Company not found.");

        var certificates = new List<WhtCertificate>();
        // The insertion order matters only for ties, because LINQ OrderBy is stable and keeps that
        // order for equal name and section.
        certificates.AddRange(await SupplierCertificatesAsync(companyId, from, to, ct));
        certificates.AddRange(await SalaryCertificatesAsync(companyId, from, to, ct));
        certificates.AddRange(await SalesTaxCertificatesAsync(companyId, from, to, ct));

        // Party names compare by the current culture, ignoring case. Sections then use the default
        // string order, so a supplier with both an income tax and a sales tax certificate lists
        // them next to each other.
        certificates = certificates
            .OrderBy(c => c.PartyName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Section)
            .ToList();

        // Blank parts are skipped and the rest are trimmed, so "Unit 4 ", "" and "Lahore" give
        // "Unit 4, Lahore". If every part is blank, the empty result becomes a null address below.
        var address = string.Join(", ",
            new[] { company.AddressLine1, company.AddressLine2, company.City }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim()));

        // The company's NTN is used unless it is blank, in which case the CNIC is used as stored,
        // untrimmed and possibly null.
        return Result.Success(new WhtCertificates(
            CompanyName: company.Name,
            CompanyAddress: address.Length == 0 ? null : address,
            EmployerTaxId: string.IsNullOrWhiteSpace(company.NTN) ? company.CNIC : company.NTN,
            From: from,
            To: to,
            Certificates: certificates));
    }

    /// <summary>Income tax withheld on supplier payments, one certificate per
    /// supplier and the section recorded on the payment voucher.</summary>
    private async Task<List<WhtCertificate>> SupplierCertificatesAsync(
        Guid companyId, DateTime from, DateTime to, CancellationToken ct)
    {
        // Only live, uncancelled payment vouchers with a supplier, a positive withholding amount
        // and a recorded section in the period qualify.
        var lines = await _context.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId
                        && !v.IsDeleted
                        && !v.IsCancelled
                        && v.Kind == VoucherKind.Payment
                        && v.SupplierId != null
                        && v.WithholdingAmount > 0
                        && v.WithholdingSection != null
                        && v.VoucherDate >= from
                        && v.VoucherDate <= to)
            .Select(v => new
            {
                v.Id,
                SupplierId = v.SupplierId!.Value,
                v.VoucherDate,
                v.VoucherNumber,
                Section = v.WithholdingSection!,
                v.Amount,
                v.WithholdingAmount
            })
            .ToListAsync(ct);

        // Returning early avoids a supplier query with an empty id list.
        if (lines.Count == 0) return new List<WhtCertificate>();

        var supplierIds = lines.Select(v => v.SupplierId).Distinct().ToList();
        var suppliers = await _context.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        // Vouchers whose supplier is not found are dropped here. Without this filter, the
        // dictionary indexer below would throw. Sections are trimmed before grouping, so "153 "
        // and "153" fall on one certificate.
        return lines
            .Where(v => suppliers.ContainsKey(v.SupplierId))
            .GroupBy(v => (v.SupplierId, Section: v.Section.Trim()))
            .Select(g =>
            {
                var supplier = suppliers[g.Key.SupplierId];
                // Voucher lines are ordered by date, then by voucher number compared ordinally, so
                // equal dates sort "V10" before "V9".
                var details = g.Select(v => new WhtCertificateVoucherLine(
                    v.Id, v.VoucherDate, v.VoucherNumber, v.Amount, v.WithholdingAmount))
                    .OrderBy(l => l.Date).ThenBy(l => l.Number, StringComparer.Ordinal)
                    .ToList();

                // Lines on 3 Jan with tax 100, 28 Jan with 50 and 2 Feb with 20 give two month
                // entries: 1 Jan with 150 and 1 Feb with 20.
                var months = Months(details);

                var address = string.Join(", ",
                    new[] { supplier.Address, supplier.City }
                        .Where(part => !string.IsNullOrWhiteSpace(part))
                        .Select(part => part!.Trim()));

                // Gross is the sum of voucher amounts and TaxDeducted is the sum of withheld
                // amounts. Tax identifiers are trimmed, and blank ones become null.
                return new WhtCertificate(
                    PartyId: supplier.Id,
                    PartyCode: supplier.Code,
                    PartyName: supplier.Name,
                    PartyAddress: address.Length == 0 ? null : address,
                    NationalTaxNumber: string.IsNullOrWhiteSpace(supplier.NTNCNIC) ? null : supplier.NTNCNIC.Trim(),
                    Cnic: string.IsNullOrWhiteSpace(supplier.Cnic) ? null : supplier.Cnic.Trim(),
                    Section: g.Key.Section,
                    Nature: "Payment for goods / services",
                    From: from,
                    To: to,
                    TaxDeducted: details.Sum(l => l.Tax),
                    Gross: details.Sum(l => l.Gross),
                    Lines: details,
                    Months: months,
                    SalesTaxRegistrationNo: null);
            })
            .ToList();
    }

    /// <summary>Tax deducted per calendar month.</summary>
    private static List<WhtCertificateMonth> Months(
        IEnumerable<WhtCertificateVoucherLine> lines)
        => lines
            .GroupBy(l => new DateTime(l.Date.Year, l.Date.Month, 1))
            .OrderBy(m => m.Key)
            .Select(m => new WhtCertificateMonth(m.Key, m.Sum(l => l.Tax)))
            .ToList();

    /// <summary>Salary certificates from the posted payroll runs of the period,
    /// for every employee with income tax deducted.</summary>
    private async Task<List<WhtCertificate>> SalaryCertificatesAsync(
        Guid companyId, DateTime from, DateTime to, CancellationToken ct)
    {
        // The lower bound widens to the first of the start month, so a range from 15 March still
        // takes the March run. A run qualifies if its Month is on or before the end date.
        var runs = await _context.PayrollRuns.AsNoTracking()
            .Where(r => r.CompanyId == companyId
                        && !r.IsDeleted
                        && r.Status == PayrollRunStatus.Posted
                        && r.Month >= new DateTime(from.Year, from.Month, 1)
                        && r.Month <= to)
            .Select(r => new { r.Number, r.Month, r.PaymentDate, r.LinesJson })
            .ToListAsync(ct);
        // Returns early when no posted run falls in the period.
        if (runs.Count == 0) return new List<WhtCertificate>();

        // Employee rows are keyed by employee id. Names are kept separately because they come from
        // the run lines, not from the employee table.
        var byEmployee = new Dictionary<Guid, List<WhtCertificateVoucherLine>>();
        var names = new Dictionary<Guid, (string Code, string Name)>();
        foreach (var run in runs)
        {
            // Only payroll lines with income tax above zero count, so an employee with no
            // deduction in any run gets no certificate.
            foreach (var line in PayrollRunStore.Parse(run.LinesJson)
                                                .Where(l => l.IncomeTax > 0m))
            {
                if (!byEmployee.TryGetValue(line.EmployeeId, out var list))
                    byEmployee[line.EmployeeId] = list = new List<WhtCertificateVoucherLine>();
                // Each run gives one detail row for the employee, dated by the run's payment date
                // and numbered by the run number. Taxable pay is the gross and income tax is the
                // tax.
                list.Add(new WhtCertificateVoucherLine(
                    line.EmployeeId, run.PaymentDate, run.Number, line.Taxable, line.IncomeTax));
                // A later run overwrites an earlier one, so the code and name come from whichever
                // run is processed last.
                names[line.EmployeeId] = (line.Code, line.Name);
            }
        }
        // Returns early when no employee had tax deducted, which avoids an employee query with an
        // empty id list.
        if (byEmployee.Count == 0) return new List<WhtCertificate>();

        var ids = byEmployee.Keys.ToList();
        var employees = await _context.Employees.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .Select(e => new { e.Id, e.Cnic, e.Designation })
            .ToDictionaryAsync(e => e.Id, ct);

        return byEmployee.Select(kv =>
        {
            var lines = kv.Value.OrderBy(l => l.Date).ThenBy(l => l.Number, StringComparer.Ordinal).ToList();
            // Every key in byEmployee also has an entry in names, so the fallbacks only cover a
            // null code or name in the parsed line.
            var (code, name) = names.GetValueOrDefault(kv.Key);
            // An employee missing from the table still gets a certificate, just without a CNIC.
            var employee = employees.GetValueOrDefault(kv.Key);
            return new WhtCertificate(
                PartyId: kv.Key,
                PartyCode: code ?? "",
                PartyName: name ?? "Employee",
                PartyAddress: null,
                NationalTaxNumber: null,
                Cnic: string.IsNullOrWhiteSpace(employee?.Cnic) ? null : employee!.Cnic!.Trim(),
                Section: SalarySection,
                Nature: "Salary (u/s 149)",
                From: from,
                To: to,
                TaxDeducted: lines.Sum(l => l.Tax),
                Gross: lines.Sum(l => l.Gross),
                Lines: lines,
                Months: Months(lines));
        }).ToList();
    }

    /// <summary>Sales tax withheld on supplier payments, one certificate per
    /// supplier, described by the goods on the bills those payments settled.</summary>
    private async Task<List<WhtCertificate>> SalesTaxCertificatesAsync(
        Guid companyId, DateTime from, DateTime to, CancellationToken ct)
    {
        // Qualifying vouchers are live, uncancelled payment vouchers to a supplier with sales tax
        // withheld above zero in the period.
        var lines = await _context.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId
                        && !v.IsDeleted
                        && !v.IsCancelled
                        && v.Kind == VoucherKind.Payment
                        && v.SupplierId != null
                        && v.SalesTaxWithheld > 0m
                        && v.VoucherDate >= from
                        && v.VoucherDate <= to)
            .Select(v => new
            {
                v.Id,
                SupplierId = v.SupplierId!.Value,
                v.VoucherDate,
                v.VoucherNumber,
                v.Amount,
                v.SalesTaxWithheld
            })
            .ToListAsync(ct);
        // Returns early, which skips the supplier, voucher line and invoice line queries.
        if (lines.Count == 0) return new List<WhtCertificate>();

        var supplierIds = lines.Select(v => v.SupplierId).Distinct().ToList();
        var suppliers = await _context.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        var voucherIds = lines.Select(v => v.Id).ToList();
        // Voucher lines that point at a purchase invoice show which bills each payment settled.
        var settled = await _context.VoucherLines.AsNoTracking()
            .Where(l => voucherIds.Contains(l.VoucherId)
                        && !l.IsDeleted
                        && l.PurchaseInvoiceId != null)
            .Select(l => new { l.VoucherId, BillId = l.PurchaseInvoiceId!.Value })
            .ToListAsync(ct);

        var billIds = settled.Select(s => s.BillId).Distinct().ToList();
        // Goods are ordered by line number across all bills together, so the first line of every
        // bill comes before the second line of any bill.
        var goods = await _context.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => billIds.Contains(l.PurchaseInvoiceId) && !l.IsDeleted)
            .OrderBy(l => l.LineNumber)
            .Select(l => new { l.PurchaseInvoiceId, Name = l.ProductName })
            .ToListAsync(ct);

        return lines
            .Where(v => suppliers.ContainsKey(v.SupplierId))
            .GroupBy(v => v.SupplierId)
            .Select(g =>
            {
                var supplier = suppliers[g.Key];
                var details = g.Select(v => new WhtCertificateVoucherLine(
                    v.Id, v.VoucherDate, v.VoucherNumber, v.Amount, v.SalesTaxWithheld))
                    .OrderBy(l => l.Date).ThenBy(l => l.Number, StringComparer.Ordinal)
                    .ToList();

                // Only bills settled by this supplier's qualifying vouchers feed the description.
                var ids = g.Select(v => v.Id).ToHashSet();
                var bills = settled.Where(x => ids.Contains(x.VoucherId))
                    .Select(x => x.BillId).ToHashSet();
                // Names are trimmed, empty ones are dropped, and duplicates are removed ignoring
                // case, keeping the first spelling met.
                var names = goods.Where(x => bills.Contains(x.PurchaseInvoiceId))
                    .Select(x => x.Name?.Trim())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // With no product names the nature reads "Supplies". With seven distinct names,
                // the first five are joined and " …" is appended.
                var description = names.Count == 0
                    ? "Supplies"
                    : string.Join(", ", names.Take(5))
                      + (names.Count > 5 ? " …" : "");

                var address = string.Join(", ",
                    new[] { supplier.Address, supplier.City }
                        .Where(part => !string.IsNullOrWhiteSpace(part))
                        .Select(part => part!.Trim()));

                // Sales tax certificates also carry the supplier's trimmed sales tax registration
                // number, or null when it is blank.
                return new WhtCertificate(
                    PartyId: supplier.Id,
                    PartyCode: supplier.Code,
                    PartyName: supplier.Name,
                    PartyAddress: address.Length == 0 ? null : address,
                    NationalTaxNumber: string.IsNullOrWhiteSpace(supplier.NTNCNIC) ? null : supplier.NTNCNIC.Trim(),
                    Cnic: string.IsNullOrWhiteSpace(supplier.Cnic) ? null : supplier.Cnic.Trim(),
                    Section: SalesTaxSection,
                    Nature: description,
                    From: from,
                    To: to,
                    TaxDeducted: details.Sum(l => l.Tax),
                    Gross: details.Sum(l => l.Gross),
                    Lines: details,
                    Months: Months(details),
                    SalesTaxRegistrationNo: string.IsNullOrWhiteSpace(supplier.SalesTaxRegistrationNo)
                        ? null
                        : supplier.SalesTaxRegistrationNo.Trim());
            })
            .ToList();
    }
}
