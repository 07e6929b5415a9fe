/*
 * Builds the row list for a batch print. It first checks the requested date and number ranges. It
 * then queries one document set (purchase invoices, sales invoices or vouchers) for the current
 * company and maps the results to PrintBatchItemDto rows. Party names and attachment counts each
 * take one query over the distinct ids in the result and are joined in memory. Number filtering
 * and the final sort run in memory after the database work, and every failure is returned as a
 * Result rather than thrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Printing;

/// <summary>Resolves a printing selection into ordered, light list rows and attaches each row's
/// uploaded-file count, with names and counts looked up in batches rather than per row.</summary>
public sealed class GetPrintBatchQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetPrintBatchQuery, Result<IReadOnlyList<PrintBatchItemDto>>>
{
    public async Task<Result<IReadOnlyList<PrintBatchItemDto>>> Handle(GetPrintBatchQuery request, CancellationToken cancellationToken)
    {
        // Every query below filters on this companyId, so without a tenant the handler stops
        // before touching the database.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<PrintBatchItemDto>>();

        // Only the date parts are compared, so a From and To on the same day with different times
        // pass; a single bound on its own is never checked.
        if (request.From is { } from && request.To is { } toDate && from.Date > toDate.Date)
            return Result.Failure<IReadOnlyList<PrintBatchItemDto>>("The From date is after the To date.");
        if (request.FromNumber is { } fromNo && request.ToNumber is { } toNo && fromNo > toNo)
            return Result.Failure<IReadOnlyList<PrintBatchItemDto>>("The From number is after the To number.");

        // Both bounds are cut to midnight: with From 3 Mar and To 5 Mar the filters become >= 3
        // Mar 00:00 and < 6 Mar 00:00, so a document at 5 Mar 23:59 is still included.
        var from_ = request.From?.Date;
        var to_ = request.To?.Date.AddDays(1); // exclusive upper bound keeps the whole To date

        List<PrintBatchItemDto> rows;
        if (request.Kind == PrintBatchKind.PurchaseInvoices)
        {
            var q = context.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && !i.IsDeleted && (int)i.Status != (int)DocumentStatus.Draft);
            if (!request.IncludeCancelled) q = q.Where(i => i.Status != DocumentStatus.Cancelled);
            if (from_ is not null) q = q.Where(i => i.InvoiceDate >= from_);
            if (to_ is not null) q = q.Where(i => i.InvoiceDate < to_);
            // Only the needed columns are projected and materialized here, because supplier names
            // come from a separate table looked up below.
            var draft = await q.Select(i => new { i.Id, i.DocumentNumber, i.InvoiceDate, i.SupplierId, i.TotalAmount, i.Status }).ToListAsync(cancellationToken);

            // Find each supplier once, and only once.
            var supplierIds = draft.Select(b => b.SupplierId).Distinct().ToList();
            var names = await context.Suppliers.AsNoTracking().Where(s => supplierIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);

            // A supplier id missing from the lookup shows as the literal "Supplier" instead of
            // failing, and purchase rows are the only ones flagged IsPurchase.
            rows = draft.Select(b => new PrintBatchItemDto(b.Id, true, null, b.DocumentNumber, b.InvoiceDate, names.GetValueOrDefault(b.SupplierId, "Supplier"), b.TotalAmount, b.Status == DocumentStatus.Cancelled)
            { IsPurchase = true }).ToList();
        }
        else if (request.Kind == PrintBatchKind.SalesInvoices)
        {
            var q = context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && !i.IsDeleted && (int)i.Status != (int)DocumentStatus.Draft);
            if (!request.IncludeCancelled) q = q.Where(i => i.Status != DocumentStatus.Cancelled);
            if (from_ is not null) q = q.Where(i => i.InvoiceDate >= from_);
            if (to_ is not null) q = q.Where(i => i.InvoiceDate < to_);
            var draft = await q.Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate, i.CustomerName, i.TotalAmount, i.Status }).ToListAsync(cancellationToken);
            // Sales invoices carry the customer name on the row itself, so no name lookup is
            // needed.
            rows = draft.Select(i => new PrintBatchItemDto(i.Id, true, null, i.InvoiceNumber, i.InvoiceDate, i.CustomerName, i.TotalAmount, i.Status == DocumentStatus.Cancelled)).ToList();
        }
        else
        {
            // Any kind not mapped here leaves k null, and the voucher query then returns every
            // voucher kind.
            VoucherKind? k = request.Kind switch
            {
                PrintBatchKind.ReceiptVouchers => VoucherKind.Receipt,
                PrintBatchKind.PaymentVouchers => VoucherKind.Payment,
                PrintBatchKind.JournalVouchers => VoucherKind.Journal,
                _ => null
            };
            var q = context.Vouchers.AsNoTracking().Where(v => v.CompanyId == companyId && !v.IsDeleted);
            if (k is not null) q = q.Where(v => v.Kind == k);
            if (!request.IncludeCancelled) q = q.Where(v => !v.IsCancelled);
            if (from_ is not null) q = q.Where(v => v.VoucherDate >= from_);
            if (to_ is not null) q = q.Where(v => v.VoucherDate < to_);
            var drafts = await q.Select(v => new
                { v.Id, v.Kind, v.VoucherNumber, v.VoucherDate, v.CustomerId, v.SupplierId, v.AccountId, v.PayeeName, v.Narration, v.Amount, v.IsCancelled })
                .ToListAsync(cancellationToken);

            // Resolve the people they were paid to or received from — one query per people list, not one per row.
            var customerIds = drafts.Where(r => r.CustomerId.HasValue).Select(r => r.CustomerId!.Value).Distinct().ToList();
            var supplierIds = drafts.Where(r => r.SupplierId.HasValue).Select(r => r.SupplierId!.Value).Distinct().ToList();
            var accountIds = drafts.Where(r => r.AccountId.HasValue).Select(r => r.AccountId!.Value).Distinct().ToList();
            var customers = await context.Customers.AsNoTracking().Where(c => customerIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
            var suppliers = await context.Suppliers.AsNoTracking().Where(s => supplierIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
            var accounts = await context.ChartOfAccounts.AsNoTracking().Where(c => accountIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);

            rows = drafts.Select(r =>
            {
                string who;
                // Name precedence: a resolved customer, then a resolved supplier, then a non-blank
                // PayeeName, then the account name, then Narration; an id that no longer resolves
                // falls through to the next source.
                if (r.CustomerId is { } c1 && customers.TryGetValue(c1, out var cn)) who = cn;
                else if (r.SupplierId is { } s1 && suppliers.TryGetValue(s1, out var sn)) who = sn;
                else who = string.IsNullOrWhiteSpace(r.PayeeName) ? (r.AccountId is { } a1 && accounts.TryGetValue(a1, out var an) ? an : r.Narration) : r.PayeeName;
                // who can still be null when Narration is null, hence the fallback to an empty
                // string.
                return new PrintBatchItemDto(r.Id, false, r.Kind, r.VoucherNumber, r.VoucherDate, who ?? string.Empty, r.Amount, r.IsCancelled);
            }).ToList();
        }

        // Number bounds are applied in memory after the date-filtered load, so a number range
        // without dates still reads every matching document from the database.
        if (request.FromNumber is { } lo) rows = rows.Where(i => i.RunningNumber >= lo).ToList();
        if (request.ToNumber is { } hi) rows = rows.Where(i => i.RunningNumber <= hi).ToList();

        // The per-row count of uploaded files — grouped in the database so a thousand rows need one round trip,
        // not a query each.
        if (rows.Count > 0)
        {
            // Attachments are keyed by entity type plus id, so the type must match the branch
            // taken above; every voucher kind maps to Voucher.
            var type = request.Kind switch
            {
                PrintBatchKind.SalesInvoices => AttachmentEntityType.SalesInvoice,
                PrintBatchKind.PurchaseInvoices => AttachmentEntityType.PurchaseInvoice,
                _ => AttachmentEntityType.Voucher
            };
            var ids = rows.Select(i => i.Id).ToList();
            var counts = await context.Attachments.AsNoTracking()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted && x.EntityType == type && ids.Contains(x.EntityId))
                .GroupBy(x => x.EntityId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, cancellationToken);
            // Only rows with at least one attachment are replaced through a record copy; the rest
            // keep their existing Attachments value.
            rows = rows.Select(i => counts.TryGetValue(i.Id, out var n) ? i with { Attachments = n } : i).ToList();
        }

        // A number range prints in number order; otherwise rows run day by day, then by type and number.
        var ordered = request.FromNumber is not null || request.ToNumber is not null
            ? rows.OrderBy(i => i.VoucherKind).ThenBy(i => i.RunningNumber).ThenBy(i => i.Date).ToList()
            : rows.OrderBy(i => i.Date.Date).ThenBy(i => i.VoucherKind).ThenBy(i => i.RunningNumber).ToList();

        // Invoice rows all have a null VoucherKind, so for them the kind key has no effect and
        // ordering falls to number or date.
        return Result.Success<IReadOnlyList<PrintBatchItemDto>>(ordered);
    }
}
