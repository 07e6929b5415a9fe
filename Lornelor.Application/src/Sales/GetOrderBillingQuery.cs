/*
 * Works out how much of a sales order has been invoiced. PartBilling sums invoiced quantities per
 * product across the order's non-deleted, non-cancelled invoices, and Remaining spreads those sums
 * over the order lines in line-number order. The handler loads the current company's order with
 * its lines and prices each line's billed quantity at its rate. It returns that value with the
 * order subtotal and the invoice numbers in creation order. BillOrderPartCommand asks to bill a
 * percentage of an order.
 */
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>Billed value of a sales order vs its total value.</summary>
public sealed record OrderBillingDto(decimal OrderValue, decimal BilledValue, IReadOnlyList<string> Invoices)
{
    public decimal LeftValue => OrderValue - BilledValue;
    /// <summary>
    /// An order value of zero or below yields 0 rather than dividing by zero; for example, 250
    /// billed of 1000 gives 25.0.
    /// </summary>
    public decimal BilledPercent => OrderValue <= 0 ? 0 : Math.Round(BilledValue / OrderValue * 100, 1);
}

public sealed record GetOrderBillingQuery(Guid OrderId) : IRequest<Result<OrderBillingDto>>;

/// <summary>Part-quantity billing for an order: per product, goods already invoiced across ALL
/// non-cancelled invoices of the order (so repeated partial billings can never exceed the order line).</summary>
public static class PartBilling
{
    /// <summary>
    /// Products with no invoice lines are absent from the result, and callers read them as zero
    /// billed.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> BilledAsync(IApplicationDbContext db, Guid orderId, CancellationToken ct)
    {
        return await (from l in db.SalesInvoiceLines.AsNoTracking()
                      join i in db.SalesInvoices.AsNoTracking() on l.SalesInvoiceId equals i.Id
                      where i.SourceOrderId == orderId && !i.IsDeleted
                            && i.Status != DocumentStatus.Cancelled && !l.IsDeleted
                      group l by l.ProductId into g
                      select new { g.Key, Quantity = g.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity, ct);
    }

    /// <summary>Whether any non-cancelled invoice exists for the order.</summary>
    public static Task<bool> HasInvoicesAsync(IApplicationDbContext db, Guid orderId, CancellationToken ct) =>
        db.SalesInvoices.AsNoTracking().AnyAsync(
            i => i.SourceOrderId == orderId && !i.IsDeleted && i.Status != DocumentStatus.Cancelled, ct);

    /// <summary>Remaining per line = ordered − already billed across prior invoices.</summary>
    public static List<(OrderDocumentLine Line, decimal Remaining)> Remaining(IEnumerable<OrderDocumentLine> lines, Dictionary<Guid, decimal> billed)
    {
        // Copies the sums so the caller's dictionary stays unchanged while quantities are
        // consumed.
        var b = new Dictionary<Guid, decimal>(billed);
        var result = new List<(OrderDocumentLine, decimal)>();
        foreach (var l in lines.OrderBy(l => l.LineNumber))
        {
            // Each line takes up to its own quantity from the product's pool. For example, with 7
            // billed across lines of 5 and 4, the first line keeps 0 remaining and the second
            // keeps 2.
            var used = Math.Min(l.Quantity, b.GetValueOrDefault(l.ProductId));
            b[l.ProductId] = b.GetValueOrDefault(l.ProductId) - used;
            result.Add((l, l.Quantity - used));
        }
        return result;
    }
}

public sealed class GetOrderBillingQueryHandler : IRequestHandler<GetOrderBillingQuery, Result<OrderBillingDto>>
{
    private readonly IApplicationDbContext _db;
    public GetOrderBillingQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<OrderBillingDto>> Handle(GetOrderBillingQuery request, CancellationToken ct)
    {
        // Without a company in scope it fails before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<OrderBillingDto>();

        // The company filter makes another tenant's order come back as not found.
        var order = await _db.OrderDocuments.AsNoTracking().Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == request.OrderId && o.CompanyId == companyId, ct);
        if (order is null) return Result.Failure<OrderBillingDto>("Not found.");

        var lines = order.Lines;
        var billed = await PartBilling.BilledAsync(_db, order.Id, ct);
        var remainingByLine = PartBilling.Remaining(lines, billed);

        // Billed value = per line (ordered − remaining) × rate.
        var billedValue = remainingByLine.Sum(x => Math.Round((x.Line.Quantity - x.Remaining) * x.Line.Rate, 2));

        // Uses the same invoice filter as BilledAsync, so the listed invoices match the billed
        // quantities.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.SourceOrderId == order.Id && !i.IsDeleted && i.Status != DocumentStatus.Cancelled)
            .OrderBy(i => i.CreatedOn).Select(i => i.InvoiceNumber).ToListAsync(ct);

        // The order value is the stored SubTotal, while the billed value is summed from per-line
        // amounts rounded to 2 decimals.
        return Result.Success(new OrderBillingDto(order.SubTotal, billedValue, invoices));
    }
}

/// <summary>Bill a % of the Order.</summary>
public sealed record BillOrderPartCommand(Guid OrderId, decimal Percent, DateTime Date)
    : IRequest<Result<Lornelor.Application.Features.Orders.OrderConversionResult>>;
