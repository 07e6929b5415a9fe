using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using static Lornelor.Application.Features.Accounting.LedgerDocuments;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    /// <summary>
    /// The statement of a customer or a supplier, read from its control account: an opening
    /// balance, the movements in the period with a running balance, and the closing balance.
    /// </summary>
    private async Task<Result<ReportTable>> PartyStatementAsync(Guid partyId, Guid companyId,
        DateTime? from, DateTime to, PartyKind kind, List<Posting> postings,
        IReadOnlySet<Guid>? documents, CancellationToken ct)
    {
        var partyName = kind == PartyKind.Customer
            ? await _context.Customers.AsNoTracking()
                .Where(c => c.Id == partyId && c.CompanyId == companyId)
                .Select(c => c.Code + " " + c.Name).FirstOrDefaultAsync(ct)
            : await _context.Suppliers.AsNoTracking()
                .Where(s => s.Id == partyId && s.CompanyId == companyId)
                .Select(s => s.Code + " " + s.Name).FirstOrDefaultAsync(ct);
        // The lookup is restricted to the company, so a party from another company is reported as
        // not found.
        if (partyName is null) return Result.Failure<ReportTable>(
            kind == PartyKind.Customer ? "Customer not found." : "Supplier not found.");

        // Whose lines are these. A caller composing the answer already has the set, and
        // passes it rather than having it looked up again.
        var mine = documents
                   ?? await PartyDocumentsAsync(companyId, kind, partyId, ct);

        var control = kind == PartyKind.Customer ? "1103001" : "2101001";
        var debitNormal = kind == PartyKind.Customer;

        // Only activity accrued to THIS ledger account counts. Two parties can share a name
        // — e.g. both the customer and the unassigned sale-returns supplier are
        // "WALK-IN CUST(POS 1)". Without the control filter, the supplier's section would
        // include that person's customer invoices, producing a nonsensical statement that
        // mixes a supplier payment with customer invoices.
        var scoped = postings.Where(p => p.AccountCode == control).ToList();

        var sign = debitNormal ? 1 : -1;
        // The opening balance counts only scoped lines whose RefId belongs to this party, so lines
        // with no RefId never enter it. The sign makes the normal side positive: for a supplier, a
        // credit of 500 gives 500 rather than -500.
        var running = sign * scoped.Where(p => p.RefId != null && mine.Contains(p.RefId.Value) && from is { } f && p.Date < f)
            .Sum(p => p.Debit - p.Credit);

        var openingLabel = "Opening balance";
        var trailingLabel = debitNormal ? "Balance due from customer" : "Balance owed to supplier";

        var rows = new List<ReportRow>
        {
            new(null, openingLabel, 0, ReportRowStyle.Subtotal,
                [null, null, running])
        };

        var options = await CompanyOptions.LoadAsync(_context, companyId, ct);
        var itemBought = options.Features.LedgerItems;
        // Item details are fetched only for sale lines of this party, and only when the company
        // enables them. Otherwise the empty map leaves every item cell null.
        var items = itemBought
            ? await PartyItems.ByIdAsync(_context,
                scoped.Where(p => p.RefType == DocumentReferenceType.SalesInvoice &&
                                  p.RefId != null && mine.Contains(p.RefId.Value)).Select(p => p.RefId!.Value).Distinct().ToList(), ct)
            : new Dictionary<Guid, string>();

        var (movements, documentsData, moreRows) = await ListedAsync(scoped, companyId, from, to, ct);

        // Ordering by date, then by entry number ordinally, keeps the running balance stable
        // across lines that share a date.
        foreach (var p in movements.OrderBy(p => p.Date).ThenBy(p => p.EntryNumber, StringComparer.Ordinal))
        {
            // Each line moves the balance the same signed way as the opening. For example, a
            // customer at 100 with a debit of 40 reaches 140.
            running += sign * (p.Debit - p.Credit);

            rows.Add(new ReportRow(
                $"{p.Date:dd/MM/yy}  {p.RefNumber ?? p.EntryNumber}",
                LedgerDocuments.Describe(p.Description, DocumentOf(documentsData, p)),
                0, ReportRowStyle.Normal,
                [p.Debit == 0 ? null : p.Debit, p.Credit == 0 ? null : p.Credit, running],
                null,
                p.Source,
                null,
                null,
                false,
                null,
                p.RefId is { } refId && items.TryGetValue(refId, out var item)
                    ? item
                    : null));
        }

        // The debit and credit totals cover the listed movements only, not the opening, while the
        // balance column carries the final running figure.
        rows.Add(new ReportRow(null, trailingLabel, 0, ReportRowStyle.Total,
            [
                movements.Sum(p => p.Debit),
                movements.Sum(p => p.Credit),
                running
            ]));

        return Result.Success(new ReportTable(
            FinancialReportKind.PartyStatement,
            $"{(kind == PartyKind.Customer ? "Customer" : "Supplier")} — {partyName}",
            Between(from, to),
            ["Debit", "Credit", "Balance"],
            rows,
            "Click a line to open the invoice, voucher or entry behind it." + moreRows,
            true,
            null,
            null,
            itemBought ? (kind == PartyKind.Customer ? "Items sold" : "Items bought") : null));
    }
}
