/*
 * Builds an owner's one-day summary for the active company and a ready-to-send chat message.
 * Handle checks the report permission, resolves the company, then runs separate aggregate queries
 * over one day: sales bills, returns, receipts, purchases and supplier payments, plus current
 * customer balances. The day's bill ids feed a line query for the top three products by amount. A
 * draft record with empty Text and ChatUrl is passed to BuildText, and the message and link are
 * then attached with a record copy.
 */
using System.Text;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Invoicing;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Dashboard;

/// <summary>The number the owner wants before bed: what came in, what went out, what sold,
/// who owes — ready to send.</summary>
public sealed class GetOwnerDaySummaryQueryHandler : IRequestHandler<GetOwnerDaySummaryQuery, Result<OwnerDaySummaryDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly IDateTimeProvider _clock;

    public GetOwnerDaySummaryQueryHandler(IApplicationDbContext db, ICurrentUserService me, IDateTimeProvider clock)
    {
        _db = db;
        _me = me;
        _clock = clock;
    }

    public async Task<Result<OwnerDaySummaryDto>> Handle(GetOwnerDaySummaryQuery request, CancellationToken ct)
    {
        // A denial returns before any database query runs.
        if (PermissionGuard.Deny(_me, "CanViewReports", "see the day's summary") is { } denied)
            return Result.Failure<OwnerDaySummaryDto>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_db, ct);
        if (company is null) return Result.Failure<OwnerDaySummaryDto>("No active company for this account. Please sign in again.");

        // Settings are parsed here only to find the owner's phone number for the chat link.
        var options = CompanyOptions.Parse(company.SettingsJson);
        var id = company.Id;
        // Time of day is dropped, so a requested 14:30 becomes midnight, and the local clock's
        // date is used when no date is given.
        var day = (request.Date ?? _clock.LocalNow).Date;
        // Every query uses the half-open range [day, next), so a document dated exactly at next
        // midnight counts for the following day only.
        var next = day.AddDays(1);

        // Bills of the day — void and rejected are not sales.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == id && !i.IsDeleted
                        && i.InvoiceDate >= day && i.InvoiceDate < next
                        && i.Status != DocumentStatus.Void && i.Status != DocumentStatus.Rejected)
            .Select(i => new { i.Id, i.TotalAmount, i.PaidAmount })
            .ToListAsync(ct);

        // These ids become an IN list for the line query, and an empty list skips that query and
        // leaves no best sellers.
        var saleIds = sales.Select(s => s.Id).ToList();

        // Goods taken back on the day are reported beside the sales.
        var returned = await _db.CustomerReturns.AsNoTracking()
            .Where(r => r.CompanyId == id && !r.IsDeleted
                        && r.Status != DocumentStatus.Rejected
                        && r.ReturnDate >= day && r.ReturnDate < next)
            .SumAsync(r => (decimal?)r.TotalAmount, ct) ?? 0m;

        // The nullable projection with ?? 0m gives zero when no rows match; receipts and supplier
        // payments are not filtered by status.
        var received = await _db.CustomerReceipts.AsNoTracking()
            .Where(r => r.CompanyId == id && !r.IsDeleted && r.ReceiptDate >= day && r.ReceiptDate < next)
            .SumAsync(r => (decimal?)r.Amount, ct) ?? 0m;

        var purchases = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == id && !i.IsDeleted
                        && i.InvoiceDate >= day && i.InvoiceDate < next
                        && i.Status != DocumentStatus.Void && i.Status != DocumentStatus.Rejected)
            .SumAsync(i => (decimal?)i.TotalAmount, ct) ?? 0m;

        var paidOut = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.CompanyId == id && !p.IsDeleted && p.PaymentDate >= day && p.PaymentDate < next)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        // Unlike the other totals, this ignores the day: it is every customer's current balance,
        // and only positive balances are summed, so credits are not netted.
        var owes = await _db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == id && !c.IsDeleted && c.OutstandingBalance > 0)
            .SumAsync(c => (decimal?)c.OutstandingBalance, ct) ?? 0m;

        // Best-selling products — top three of the day by amount.
        var top = saleIds.Count == 0
            ? []
            : (await _db.SalesInvoiceLines.AsNoTracking()
                    .Where(l => saleIds.Contains(l.SalesInvoiceId) && !l.IsDeleted)
                    .GroupBy(l => l.ProductName)
                    .Select(g => new { Name = g.Key, Qty = g.Sum(l => l.Quantity), Amount = g.Sum(l => l.LineTotal) })
                    .ToListAsync(ct))
                .OrderByDescending(x => x.Amount)
                .Take(3)
                .Select(x => new OwnerTopItemDto(x.Name, x.Qty, x.Amount))
                .ToList();

        // On credit is what is still owed on today's bills — never more than the bill.
        var credit = sales.Sum(s => Math.Max(0m, s.TotalAmount - s.PaidAmount));

        // A blank symbol falls back to a fixed default, and a set one is trimmed.
        var currency = string.IsNullOrWhiteSpace(company.CurrencySymbol) ? "Rs" : company.CurrencySymbol.Trim();
        // Sales is the gross bill total, not reduced by returns; on credit clamps each bill at
        // zero, so a 1000 bill paid 1200 adds 0, not -200.
        var draft = new OwnerDaySummaryDto(day, company.Name, currency,
            sales.Count, sales.Sum(s => s.TotalAmount), credit, returned, received, purchases, paidOut, owes, top,
            Text: "", ChatUrl: "");

        var text = BuildText(draft);
        // Without an owner number the link only carries the text and leaves the recipient to the
        // sender; otherwise it opens a chat with that number.
        var phone = InvoiceWhatsAppMessage.ToWhatsAppPhone(options.Features.OwnerWhatsApp);
        var chatUrl = phone is null
            ? $"https://wa.me/?text={Uri.EscapeDataString(text)}"
            : InvoiceWhatsAppMessage.BuildChatUrl(phone, text);

        return Result.Success(draft with { Text = text, ChatUrl = chatUrl });
    }

    /// <summary>Plain text with WhatsApp's own bold and italics — asterisks and
    /// underscores render there, and nowhere here breaks if they do not.</summary>
    public static string BuildText(OwnerDaySummaryDto d)
    {
        // N0 rounds to whole units with the current culture's grouping, so 1234.4 shows as "1,234"
        // in English cultures.
        string M(decimal v) => d.CurrencySymbol + " " + v.ToString("N0");

        var sb = new StringBuilder();
        sb.Append('*').Append(d.CompanyName).Append("* · ").Append(d.Date.ToString("ddd dd MMM yyyy")).Append('\n');
        sb.Append("\n*Sales: ").Append(M(d.Sales)).Append("* (").Append(d.Bills)
            .Append(d.Bills == 1 ? " bill)" : " bills)").Append('\n');
        // Credit and returns lines appear only when above zero.
        if (d.OnCredit > 0)
            sb.Append("Of which on credit: ").Append(M(d.OnCredit)).Append('\n');
        if (d.Returns > 0)
            sb.Append("Goods returned: ").Append(M(d.Returns)).Append('\n');
        sb.Append("Received from customers: ").Append(M(d.Received)).Append('\n');
        sb.Append("\nPurchases: ").Append(M(d.Purchases)).Append('\n');
        sb.Append("Paid to suppliers: ").Append(M(d.PaidToSuppliers)).Append('\n');
        if (d.TopItems.Count > 0)
        {
            sb.Append("\nBest sellers today:\n");
            // Numbering starts at 1 and follows TopItems order, which Handle sorts by amount
            // descending.
            var i = 1;
            // "0.###" keeps up to three decimals and drops trailing zeros, so 2.50 prints "2.5"
            // and 3 prints "3".
            foreach (var t in d.TopItems)
                sb.Append(i++).Append(". ").Append(t.Name).Append(" — ").Append(t.Quantity.ToString("0.###"))
                    .Append(" sold, ").Append(M(t.Amount)).Append('\n');

        }
        sb.Append("\nCustomers owe in all: ").Append(M(d.CustomersOwe)).Append('\n');
        sb.Append("\n_Sent from LORNELOR_");
        return sb.ToString();
    }
}
