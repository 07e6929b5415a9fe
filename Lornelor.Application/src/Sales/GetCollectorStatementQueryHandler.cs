/*
 * Builds a cash ledger for one field collector in the caller's active company. It checks access
 * and loads the collector, then reads cash receipts and cash-collected invoices as debits and
 * remittances as credits. The three row sets are queried separately into lists of the same
 * anonymous shape, then merged and sorted in memory and walked once to build a running balance. A
 * POS sale whose tender amounts sum above zero adds only its cash part: 60 cash plus 40 card gives
 * a debit of 60. Every other matching invoice adds its full total.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetCollectorStatementQueryHandler : IRequestHandler<GetCollectorStatementQuery, Result<CollectorStatementDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetCollectorStatementQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<CollectorStatementDto>> Handle(GetCollectorStatementQuery request, CancellationToken cancellationToken)
    {
        // Without an active company no query can be scoped, so the handler fails before any
        // permission or collector check.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<CollectorStatementDto>("No active company for this account. Please sign in again.");

        // Callers without the CanManageCompany permission may only request their own user id;
        // holders of that permission may request any collector.
        if (!_currentUser.HasPermission("CanManageCompany") &&
            request.CollectorUserId != _currentUser.UserId)
        {
            return Result.Failure<CollectorStatementDto>("You can only view your own collector statement.");
        }

        // The company and soft-delete filters make a collector from another company come back as
        // not found rather than as forbidden.
        var collector = await _context.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == request.CollectorUserId && u.CompanyId == company.Id && !u.IsDeleted,
                cancellationToken);

        if (collector is null)
            return Result.Failure<CollectorStatementDto>("Collector not found.");

        // Only roles that CollectorLiabilityHelper accepts as field collectors get a statement;
        // any other role is rejected here.
        if (!CollectorLiabilityHelper.IsFieldCollector(collector.Role))
            return Result.Failure<CollectorStatementDto>("User is not a Salesman or Cashier.");

        // Only receipts in cash payment mode count as money the collector holds, and each becomes
        // a pure debit.
        var receiptRows = await _context.CustomerReceipts.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && !r.IsDeleted && r.CollectedByUserId == collector.Id &&
                        r.PaymentMode == InvoicePaymentMode.Cash)
            .Select(r => new
            {
                ReceiptDate = r.ReceiptDate,
                DocumentNumber = r.DocumentNumber,
                Description = "Customer receipt" + (r.Reference != null ? $" — {r.Reference}" : string.Empty),
                Kind = "Collection",
                Debit = r.Amount,
                Credit = 0m
            })
            .ToListAsync(cancellationToken);

        // Cancelled and draft invoices are excluded; only paid invoices and POS sales paid in cash
        // count as money collected (of a POS sale split across tenders, only its cash part).
        var invoiceRows = await _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == company.Id && !i.IsDeleted &&
                        i.CollectedByUserId == collector.Id &&
                        i.Status != DocumentStatus.Cancelled &&
                        i.Status != DocumentStatus.Draft &&
                        (i.PaymentMode == InvoicePaymentMode.Paid ||
                         (i.IsPosSale && (i.PosPaymentMethod == PosPaymentMethod.Cash || i.PosCashPaid > 0))))
            .Select(i => new
            {
                ReceiptDate = i.InvoiceDate,
                DocumentNumber = i.InvoiceNumber,
                Description = i.IsPosSale
                    ? "POS cash sale"
                    : "Paid invoice (cash)",
                Kind = "Collection",
                Debit = i.IsPosSale && i.PosCashPaid + i.PosCardPaid + i.PosWalletPaid > 0 ? i.PosCashPaid : i.TotalAmount,
                Credit = 0m
            })
            .ToListAsync(cancellationToken);

        // Remittances are the only credits and lower the collector's balance; unlike receipts,
        // they are not filtered by payment mode.
        var remittanceRows = await _context.CollectorRemittances.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && !r.IsDeleted && r.CollectorUserId == collector.Id)
            .Select(r => new
            {
                ReceiptDate = r.RemittanceDate,
                DocumentNumber = r.DocumentNumber,
                Description = "Remittance to company" + (r.Reference != null ? $" — {r.Reference}" : string.Empty),
                Kind = "Remittance",
                Debit = 0m,
                Credit = r.Amount
            })
            .ToListAsync(cancellationToken);

        // Rows on the same date are ordered by document number. Because OrderBy is stable, exact
        // ties keep receipts before invoices before remittances.
        var all = receiptRows
            .Concat(invoiceRows)
            .Concat(remittanceRows)
            .OrderBy(x => x.ReceiptDate)
            .ThenBy(x => x.DocumentNumber)
            .ToList();

        var lines = new List<CollectorStatementLineDto>();
        // Starts at zero and carries debit minus credit forward: a receipt of 100 followed by a
        // remittance of 70 gives running values of 100 and then 30.
        var running = 0m;
        foreach (var item in all)
        {
            running += item.Debit - item.Credit;
            lines.Add(new CollectorStatementLineDto(
                item.ReceiptDate,
                item.DocumentNumber,
                item.Description,
                item.Kind,
                item.Debit,
                item.Credit,
                running));
        }

        // The headline amount owed comes from CollectorBalanceCalculator and is not taken from the
        // last running value computed above.
        var owed = await CollectorBalanceCalculator.GetAmountOwedAsync(_context, company.Id, collector.Id, cancellationToken);

        var dto = new CollectorStatementDto(
            collector.Id,
            collector.FullName,
            collector.Role,
            owed,
            lines);

        return Result.Success(dto);
    }
}
