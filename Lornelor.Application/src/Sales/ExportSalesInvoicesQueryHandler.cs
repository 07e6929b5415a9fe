/*
 * Builds a CSV export of the active company's sales invoices in answer to a MediatR query. Handle
 * checks the caller's permissions and resolves the active company. It narrows the invoice query by
 * number or date range, customer, seller, status and list filters, then takes the newest rows up
 * to a cap. It maps stored seller ids to display names, writes one CSV line per row with invariant
 * formatting, logs an audit entry, and returns the file name, text and row count. Csv quotes any
 * field that would otherwise break the comma layout.
 */
using System.Globalization;
using System.Text;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class ExportSalesInvoicesQueryHandler : IRequestHandler<ExportSalesInvoicesQuery, Result<SalesInvoiceExportDto>>
{
    /// <summary>
    /// Caps the export at this many rows; when more invoices match, only the newest by CreatedOn
    /// are written, and the returned count is the rows written, not the total matched.
    /// </summary>
    private const int MaxRows = 5_000;

    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _auditService;

    public ExportSalesInvoicesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime,
        IAuditService auditService)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _auditService = auditService;
    }

    public async Task<Result<SalesInvoiceExportDto>> Handle(ExportSalesInvoicesQuery request, CancellationToken cancellationToken)
    {
        // Holding any one of these four permissions is enough; without all of them the handler
        // returns before touching the database.
        if (!_currentUser.HasPermission("CanExportReports")
            && !_currentUser.HasPermission("CanViewReports")
            && !_currentUser.HasPermission("CanPrintInvoice")
            && !_currentUser.HasPermission("CanCreateInvoice"))
        {
            return Result.Failure<SalesInvoiceExportDto>("You do not have permission to export invoices.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<SalesInvoiceExportDto>("No active company for this account. Please sign in again.");
        }

        // Read once so that every row's due label is judged against the same day.
        var today = _dateTime.LocalNow.Date;

        var query = _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == company.Id && !i.IsDeleted);

        var number = request.InvoiceNumber?.Trim();
        // A non-blank invoice number search takes the place of the date range, so FromDate and
        // ToDate are ignored whenever a number is given.
        if (!string.IsNullOrWhiteSpace(number))
        {
            query = InvoiceListFilters.Search(query, number);
        }
        else
        {
            if (request.FromDate.HasValue)
            {
                // Both bounds are cut to the date and compared inclusively.
                var from = request.FromDate.Value.Date;
                query = query.Where(i => i.InvoiceDate >= from);
            }

            if (request.ToDate.HasValue)
            {
                var to = request.ToDate.Value.Date;
                query = query.Where(i => i.InvoiceDate <= to);
            }
        }

        if (request.CustomerId.HasValue)
        {
            query = query.Where(i => i.CustomerId == request.CustomerId.Value);
        }

        if (!string.IsNullOrWhiteSpace(request.SellerUsername))
        {
            // Matches the creator, kept as the user's id or username, by username ignoring case.
            var seller = request.SellerUsername.Trim().ToLower();
            // The matching user ids are turned into strings so they can be compared with
            // CreatedBy, which may hold either an id or a username.
            var sellerIds = (await _context.Users.AsNoTracking().Where(u => u.Username.ToLower() == seller)
                .Select(u => u.Id).ToListAsync(cancellationToken)).ConvertAll(id => id.ToString());
            query = query.Where(i => i.CreatedBy.ToLower() == seller || sellerIds.Contains(i.CreatedBy));
        }

        // An explicit status selects only that status, so asking for Voided includes voided
        // invoices; with no status, voided ones are left out.
        if (request.Status.HasValue)
        {
            query = query.Where(i => (int)i.Status == (int)request.Status.Value);
        }
        else
        {
            query = query.Where(i => (int)i.Status != (int)DocumentStatus.Voided);
        }

        // Point-of-sale drafts are excluded whatever status was asked for, even Draft.
        query = query.Where(i => !(i.IsPosSale && (int)i.Status == (int)DocumentStatus.Draft));

        // The single filter and the filter collection are applied one after the other, so each
        // narrows the result further.
        query = InvoiceListFilters.Apply(query, request.Filter);
        query = InvoiceListFilters.Apply(query, request.Filters);

        // Ordering comes before Take so that the cap keeps the most recent invoices; the
        // projection loads only the columns the CSV needs.
        var rows = await query
            .OrderByDescending(i => i.CreatedOn)
            .Take(MaxRows)
            .Select(i => new
            {
                i.InvoiceNumber,
                i.CustomerName,
                SellerUsername = i.CreatedBy,
                i.TotalAmount,
                i.PaidAmount,
                i.InvoiceDate,
                i.DueDate,
                i.Status,
                i.PaymentStatus,
                i.IsPosSale,
                i.PaymentMode
            })
            .ToListAsync(cancellationToken);
        // The seller is kept as the user's id; it shows as the name, as the list shows it.
        var sellerNames = await _context.Users.AsNoTracking().Select(u => new { u.Id, u.FullName, u.Username })
            .ToDictionaryAsync(u => u.Id.ToString(), u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName,
                StringComparer.OrdinalIgnoreCase, cancellationToken);

        var sb = new StringBuilder();
        sb.AppendLine("No,InvoiceNumber,Customer,Seller,InvoiceDate,DueDate,Amount,BalanceDue,Status,PaymentStatus,PaymentMode,IsPos,DueLabel");

        var index = 0;
        foreach (var r in rows)
        {
            index++;
            var due = InvoiceDueStatusHelper.Compute(r.DueDate, r.PaymentStatus, today);
            // The balance is floored at zero, so an invoice with a total of 100.00 and 120.00 paid
            // shows 0.00 rather than -20.00.
            var balance = Math.Max(0, r.TotalAmount - r.PaidAmount);
            var statusLabel = r.Status == DocumentStatus.Voided ? "Voided"
                : r.Status == DocumentStatus.Draft ? "Draft"
                : r.Status.ToString();

            // Numbers and dates use the invariant culture, so decimal points and date order do not
            // depend on the server's locale. A seller with no matching user id shows the stored
            // CreatedBy value, and a blank seller shows as empty.
            sb.Append(index.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(Csv(r.InvoiceNumber)).Append(',')
                .Append(Csv(r.CustomerName)).Append(',')
                .Append(Csv(string.IsNullOrWhiteSpace(r.SellerUsername) ? "" : sellerNames.GetValueOrDefault(r.SellerUsername, r.SellerUsername))).Append(',')
                .Append(r.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
                .Append(r.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "").Append(',')
                .Append(r.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                .Append(balance.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                .Append(Csv(statusLabel)).Append(',')
                .Append(Csv(SalesInvoicePaymentHelper.FormatPaymentStatusLabel(r.PaymentStatus))).Append(',')
                .Append(Csv(SalesInvoicePaymentHelper.FormatPaymentModeLabel(r.PaymentMode) ?? "")).Append(',')
                .Append(r.IsPosSale ? "Yes" : "No").Append(',')
                .Append(Csv(InvoiceDueStatusHelper.GetLabel(due) ?? ""))
                .AppendLine();
        }

        // The name carries the local time to the minute, so two exports made within the same
        // minute get the same name.
        var fileName = $"sales-invoices-{_dateTime.LocalNow:yyyyMMdd-HHmm}.csv";
        var dto = new SalesInvoiceExportDto(fileName, sb.ToString(), rows.Count);

        // The audit entry is written only after the CSV is built, with no entity id because one
        // export covers many invoices.
        await _auditService.LogAsync(
            "Sales",
            "SalesInvoice",
            null,
            AuditAction.Exported,
            $"Exported {rows.Count} sales invoice(s) to CSV.",
            cancellationToken: cancellationToken);

        return Result.Success(dto);
    }

    /// <summary>
    /// A null or empty value becomes an empty field. A value that holds a quote, comma or line
    /// break is wrapped in quotes with its inner quotes doubled, so Smith, "J" becomes "Smith,
    /// ""J""". Any other value passes through unchanged.
    /// </summary>
    private static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }
}
