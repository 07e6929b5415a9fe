/*
 * Lists the documents that still have an amount owed, as of a chosen day, for either customers on
 * the sales side or suppliers on the purchase side. It first resolves the tenant's company and
 * checks the report gate chosen by the Sale and OverdueOnly flags. One branch matches sales
 * invoices to customer phones, and the other matches confirmed bills to supplier names and phones.
 * Both branches feed a single list, which is optionally cut to overdue rows and then sorted.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// The shared query behind three report pages: Unpaid Invoices, Unpaid Bills
/// and Collections.
///
/// One document = one confirmed invoice or bill with an amount still owed on it.
/// Outstanding is the difference between the stored TotalAmount and PaidAmount.
/// </summary>
public sealed class GetOpenDocumentsQueryHandler
    : IRequestHandler<GetOpenDocumentsQuery, Result<IReadOnlyList<OpenDocumentRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetOpenDocumentsQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<IReadOnlyList<OpenDocumentRowDto>>> Handle(
        GetOpenDocumentsQuery request, CancellationToken ct)
    {
        // If the tenant scope has no company, the call returns the missing-company failure before
        // any gate check or query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<OpenDocumentRowDto>>();

        // Three pages, one handler.
        var refused = !request.Sale
            ? ReportGate.Refuses("UnpaidBills", "Unpaid Bills")
            : request.OverdueOnly
                ? ReportGate.Refuses("Collections", "Collections")
                : ReportGate.Refuses("UnpaidInvoices", "Unpaid Invoices");
        if (refused is not null)
            return Result.Failure<IReadOnlyList<OpenDocumentRowDto>>(refused);

        // The time of day is dropped, so a document dated at any time on the report day still
        // counts, and all day counts are whole days. Without AsOf, the clock's local current day
        // is used.
        var asOf = (request.AsOf ?? _clock.LocalNow).Date;

        var rows = new List<OpenDocumentRowDto>();

        if (request.Sale)
        {
            // Loads the phones of all the company's customers, keyed by id, so each invoice row
            // needs only an in-memory lookup.
            var phones = (await _db.Customers.AsNoTracking()
                    .Where(c => c.CompanyId == companyId)
                    .Select(c => new { c.Id, c.Phone })
                    .ToListAsync(ct))
                .ToDictionary(c => c.Id, c => c.Phone);

            // Keeps undeleted invoices that are neither Draft nor Cancelled, are dated on or
            // before the report day, and have a positive balance. Fully paid or overpaid invoices
            // drop out.
            var invoices = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId
                            && !i.IsDeleted
                            && i.Status != DocumentStatus.Draft
                            && i.Status != DocumentStatus.Cancelled
                            && i.InvoiceDate <= asOf
                            && i.TotalAmount - i.PaidAmount > 0m)
                .Select(i => new
                {
                    i.Id, i.CustomerId, i.CustomerName, i.InvoiceNumber,
                    i.InvoiceDate, i.DueDate, i.TotalAmount, i.PaidAmount,
                })
                .ToListAsync(ct);
            // The customer id is stored in the row's SupplierId field. An invoice with a blank
            // customer name shows as walk-in, and one without a customer id gets no phone.
            rows.AddRange(invoices.Select(i => new OpenDocumentRowDto(
                DocumentId: i.Id,
                SupplierId: i.CustomerId,
                Party: string.IsNullOrWhiteSpace(i.CustomerName) ? "Walk-in / Cash" : i.CustomerName,
                Phone: i.CustomerId is { } id ? phones.GetValueOrDefault(id) : null,
                Number: i.InvoiceNumber,
                Reference: null,
                InvoiceDate: i.InvoiceDate,
                DueDate: i.DueDate,
                DaysOverdue: DaysOverdue(i.DueDate, i.InvoiceDate, asOf),
                Total: i.TotalAmount,
                Paid: i.PaidAmount)));
        }
        else
        {
            var suppliers = (await _db.Suppliers.AsNoTracking()
                    .Where(s => s.CompanyId == companyId)
                    .Select(s => new { s.Id, s.Name, s.Phone })
                    .ToListAsync(ct))
                .ToDictionary(s => s.Id);

            // Takes bills from the shared confirmed-bills query up to the report day, keeping only
            // those with a positive balance.
            var bills = await PurchaseReportHelpers.ConfirmedBills(_db, companyId, null, asOf)
                .Where(b => b.TotalAmount - b.PaidAmount > 0m)
                .Select(b => new
                {
                    b.Id, b.SupplierId, b.DocumentNumber, b.SupplierBillNumber,
                    b.InvoiceDate, b.DueDate, b.TotalAmount, b.PaidAmount,
                })
                .ToListAsync(ct);
            // A bill whose supplier is missing from the lookup still gets a row, with the generic
            // name and no phone.
            rows.AddRange(bills.Select(b => new OpenDocumentRowDto(
                DocumentId: b.Id,
                SupplierId: b.SupplierId,
                Party: suppliers.TryGetValue(b.SupplierId, out var s) ? s.Name : "Supplier",
                Phone: suppliers.TryGetValue(b.SupplierId, out var t) ? t.Phone : null,
                Number: b.DocumentNumber,
                Reference: b.SupplierBillNumber,
                InvoiceDate: b.InvoiceDate,
                DueDate: b.DueDate,
                DaysOverdue: DaysOverdue(b.DueDate, b.InvoiceDate, asOf),
                Total: b.TotalAmount,
                Paid: b.PaidAmount)));
        }

        // The overdue filter applies to either branch. For example, a document due 5 days before
        // the report day scores 5, while one due later scores 0 and is dropped. Rows sort by party
        // ignoring case, then most overdue first, then by number.
        return Result.Success<IReadOnlyList<OpenDocumentRowDto>>(rows
            .Where(r => !request.OverdueOnly || r.DaysOverdue > 0)
            .OrderBy(r => r.Party, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(r => r.DaysOverdue)
            .ThenBy(r => r.Number)
            .ToList());
    }

    // Days past the due date; a document without a due date counts from its
    // invoice date. Never negative.
    private static int DaysOverdue(DateTime? dueDate, DateTime invoiceDate, DateTime asOf)
        => Math.Max(0, (int)(asOf - (dueDate ?? invoiceDate).Date).TotalDays);
}
