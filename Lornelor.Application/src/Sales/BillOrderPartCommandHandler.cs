/*
 * Bills a percentage share of an open quotation or sales order as a new sales invoice. After its
 * checks, it caps each line's share at what is still unbilled, creates the invoice through a
 * CreateFullSalesInvoiceCommand, links the saved invoice to the order and recounts what is billed.
 * Only when that recount leaves nothing outstanding is the order marked converted; otherwise it
 * stays open for another share.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Orders;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Invoice part of an order (people settle over several cheques).
/// A percentage bills that share of every line's quantity; the whole document
/// keeps moving until nothing of it is left, when the order is marked as
/// converted. Idempotency is the remaining quantity itself: lines never bill
/// more than what is left.
/// </summary>
public sealed class BillOrderPartCommandHandler(
    IApplicationDbContext db, ISender sender, ICurrentUserService user)
    : IRequestHandler<BillOrderPartCommand, Result<OrderConversionResult>>
{
    public async Task<Result<OrderConversionResult>> Handle(BillOrderPartCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<OrderConversionResult>();

        var company = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (!company.Features.PartBilling)
        {
            return Result.Failure<OrderConversionResult>(
                "Part billing is switched off in Company Settings › Sales.");
        }

        // Any value above 0 up to 100 passes; the share applies to each line's full ordered
        // quantity, not to what remains.
        if (request.Percent is <= 0 or > 100)
        {
            return Result.Failure<OrderConversionResult>("Enter a share from 1 to 100 percent.");
        }

        var order = await db.OrderDocuments.Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == request.OrderId && o.CompanyId == companyId, ct);
        if (order is null)
        {
            return Result.Failure<OrderConversionResult>("Not found.");
        }

        if (order.Kind is not (OrderKind.Quotation or OrderKind.SalesOrder))
        {
            return Result.Failure<OrderConversionResult>("Only a quotation or sales order can be billed in parts.");
        }

        if (order.Status is not OrderStatus.Open)
        {
            return Result.Failure<OrderConversionResult>(
                $"{order.Number} is {order.Status.ToString().ToLowerInvariant()} already.");
        }

        // The default warehouse sorts first because true orders above false; the cast to Guid?
        // makes a missing active warehouse come back as null.
        var warehouse = await db.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && w.IsActive)
            .OrderByDescending(w => w.IsDefault)
            .Select(w => (Guid?)w.Id)
            .FirstOrDefaultAsync(ct);
        if (warehouse is null)
        {
            return Result.Failure<OrderConversionResult>(
                "There is no warehouse: add one in Lists › Warehouses first.");
        }

        // Worked share: line quantity 10 at 30 percent gives 3, but if only 2 remain Math.Min
        // bills 2. Quantities round to 4 decimals, so 7 at 33.333 percent gives 2.3333. A share
        // that rounds to 0 drops the line.
        var done = await PartBilling.BilledAsync(db, order.Id, ct);
        // Only what is still left; a line that has nothing left stays out.
        List<(OrderDocumentLine Line, decimal Remaining, decimal Qty)> take = PartBilling.Remaining(
                order.Lines, done)
            .Where(x => x.Remaining > 0)
            .Select(x => (x.Line, x.Remaining,
                Qty: Math.Min(x.Remaining, Math.Round(x.Line.Quantity * request.Percent / 100m, 4,
                    MidpointRounding.AwayFromZero))))
            .Where(x => x.Qty > 0)
            .ToList();
        // Reached when every line is fully billed, or when the percentage is so small that each
        // share rounds to 0.
        if (take.Count == 0)
        {
            return Result.Failure<OrderConversionResult>("All of " + order.Number + " is already invoiced.");
        }

        // The tax that goes with the share: the line's tax per unit, scaled.
        decimal tax = take.Sum(
            x => x.Line.Quantity == 0 ? 0 : Math.Round(x.Line.TaxAmount * x.Qty / x.Line.Quantity, 2,
                MidpointRounding.AwayFromZero));

        // Invoice lines keep the order line's product and rate at the share quantity; the tax
        // above scales per unit, e.g. tax 170 on quantity 10 with share 3 gives 51.00.
        var lines = take.Select(x => new DocumentLineInput(
            x.Line.ProductId, x.Qty, x.Line.Rate)).ToList();

        // The invoice carries the order's reference.
        var extras = new SalesInvoiceExtrasInput(
            order.Reference ?? order.Number,
            null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null);

        // request.Date.Date drops the time of day; a failed invoice command returns before
        // anything here is saved, leaving the order unchanged.
        var invoice = await sender.Send(new CreateFullSalesInvoiceCommand(
            order.PartyId, warehouse.Value, lines, tax,
            default, default, default, default, default, default, default, default, default,
            request.Date.Date, default, default, false, null, null, true, null, extras, null, null),
            ct);
        if (invoice.IsFailure)
        {
            return Result.Failure<OrderConversionResult>(invoice.Error);
        }

        var actor = user.UserId?.ToString() ?? user.Username;
        // The invoice is reloaded through this context so the source-order link is tracked and
        // saved; saving before the recount lets the next BilledAsync call count this invoice.
        var saved = await db.SalesInvoices.FirstAsync(i => i.Id == invoice.Value.Id, ct);
        saved.SetSourceOrder(order.Id, actor);
        await db.SaveChangesAsync(actor, ct);

        // Finished only when nothing at all is left.
        done = await PartBilling.BilledAsync(db, order.Id, ct);
        // If anything is still outstanding, the order's status is left as it is.
        if (PartBilling.Remaining(order.Lines, done).All(x => x.Remaining <= 0))
        {
            order.MarkConverted("Sales invoices", invoice.Value.Id, invoice.Value.InvoiceNumber, actor);
        }

        await db.SaveChangesAsync(actor, ct);
        return Result.Success(new OrderConversionResult(
            OrderTarget.SalesInvoice, invoice.Value.Id, invoice.Value.InvoiceNumber));
    }
}
