using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

/// <summary>Convert an order into the next document — quotation → sales order or invoice, sales order → invoice, PO → bill, requisition → PO or supplier quotation, supplier quotation → PO.</summary>
public sealed record ConvertOrderCommand(
    Guid Id,
    OrderTarget Target,
    DateTime Date) : IRequest<Result<OrderConversionResult>>;

/// <summary>
/// Validates the source and target, builds the new document and marks the source converted.
/// </summary>
public sealed class ConvertOrderCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    IDeviceService device,
    IMediator mediator) : IRequestHandler<ConvertOrderCommand, Result<OrderConversionResult>>
{
    public async Task<Result<OrderConversionResult>> Handle(ConvertOrderCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<OrderConversionResult>();

        // Filtering by company makes an id from another company read as not found.
        var so = await db.OrderDocuments.Include(o => o.Lines).FirstOrDefaultAsync(o => o.Id == request.Id && o.CompanyId == companyId, ct);
        if (so is null) return Result.Failure<OrderConversionResult>("Not found.");
        if (so.Status != OrderStatus.Open) return Result.Failure<OrderConversionResult>($"{so.Number} is {so.Status.ToString().ToLowerInvariant()} already.");
        // The switch yields true when the target is not allowed for this kind. Any kind not listed
        // is refused.
        if (
            so.Kind switch
            {
                OrderKind.Quotation => request.Target is not OrderTarget.SalesOrder and not OrderTarget.SalesInvoice,
                OrderKind.Sales => request.Target != OrderTarget.SalesInvoice,
                OrderKind.Purchase => request.Target != OrderTarget.PurchaseInvoice,
                OrderKind.Requisition => request.Target is not OrderTarget.PurchaseOrder and not OrderTarget.SupplierQuotation,
                OrderKind.SupplierQuotation => request.Target != OrderTarget.PurchaseOrder,
                _ => true,
            })
            return Result.Failure<OrderConversionResult>("That conversion isn't possible.");
        // Converting an order that's already been partly billed would double-bill — from here on it's the "Bill a part" way for the rest.
        if (await PartBilling.HasInvoicesAsync(db, so.Id, ct))
            return Result.Failure<OrderConversionResult>($"Part of {so.Number} is invoiced. Use Bill a part for the rest.");
        // A purchase order or supplier quotation raised against a supplier that was never chosen would be broken — say so here, not at a record nobody can open.
        if (request.Target is OrderTarget.PurchaseOrder or OrderTarget.SupplierQuotation && so.PartyId == Guid.Empty)
            return Result.Failure<OrderConversionResult>("Choose the supplier on the requisition and save it first.");

        // Falls back to the username when there is no user id.
        string userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        // Sorted by LineNumber so copies and invoice lines keep the source's order.
        var lines = so.Lines.OrderBy(l => l.LineNumber).ToList();
        OrderConversionResult result;

        // Another order: a copy of the lines under the next number, pointing back at its source.
        if (request.Target is OrderTarget.SalesOrder or OrderTarget.PurchaseOrder or OrderTarget.SupplierQuotation)
        {
            // The default arm can only be SupplierQuotation, since the enclosing if admits just
            // these three targets.
            OrderKind kind = request.Target switch { OrderTarget.SalesOrder => OrderKind.Sales, OrderTarget.PurchaseOrder => OrderKind.Purchase, _ => OrderKind.SupplierQuotation };
            var existing = await CompanyOptions.LoadAsync(db, companyId, ct);
            var numbering = OrderMap.Numbering(existing, kind);
            // With auto-numbering on, null is passed and the next number is chosen; with it off,
            // the source's own number is offered for the new order.
            var number = await SaveOrderCommandHandler.NextNumberAsync(db, companyId, kind, numbering, numbering.AutoNumber ? null : so.Number, ct);
            if (number.IsFailure) return Result.Failure<OrderConversionResult>(number.Error);

            var target = new OrderDocument(companyId, kind, number.Value, device.DeviceId, userId);
            target.SetDetails(request.Date, null, so.PartyId, so.PartyName, so.Reference, so.Notes, userId);
            target.SetSource(so.Id, so.Number);
            int n = 1;
            // n++ runs inside the lambda, so ToList must stay: it runs the Select once, numbering
            // the copies 1, 2, 3 in the sorted order. Enumerating the query again would carry on
            // from where n stopped.
            var copies = lines.Select(l => new OrderDocumentLine(target.Id, n++, l.ProductId, l.ProductCode, l.ProductName, l.Unit, l.Quantity, l.Rate, l.TaxPercent, device.DeviceId, userId)).ToList();
            target.ReplaceLines(copies, userId);
            db.OrderDocuments.Add(target);
            foreach (var c in copies) db.OrderDocumentLines.Add(c);
            result = new OrderConversionResult(request.Target, target.Id, target.Number);
        }
        // quantities, rates and the tax figure are just copied across:
        else if (request.Target == OrderTarget.SalesInvoice)
        {
            // The cast to Guid? makes "no active warehouse" come back as null rather than
            // Guid.Empty. Sorting by IsDefault descending picks the default warehouse when one is
            // active, and otherwise any active one.
            var warehouse = await db.Warehouses.AsNoTracking().Where(w => w.CompanyId == companyId && w.IsActive).OrderByDescending(w => w.IsDefault).Select(w => (Guid?)w.Id).FirstOrDefaultAsync(ct);
            if (warehouse is null) return Result.Failure<OrderConversionResult>("There is no warehouse: add one in Lists › Warehouses first.");

            var extras = so.Reference is null ? null : new SalesInvoiceExtrasInput(so.Reference, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // request.Date.Date drops the time of day.
            var r = await mediator.Send(new CreateFullSalesInvoiceCommand(so.PartyId, warehouse.Value, lines.Select(l => new DocumentLineInput(l.ProductId, l.Quantity, l.Rate)).ToList(), so.TaxAmount, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, request.Date.Date, null, null, false, null, null, true, null, extras), ct);
            if (r.IsFailure) return Result.Failure<OrderConversionResult>(r.Error);
            // Linked back to the order, as a part bill is, so the order's billing shows it.
            (await db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == r.Value.Id, ct))?.SetSourceOrder(so.Id, userId);
            result = new OrderConversionResult(OrderTarget.SalesInvoice, r.Value.Id, r.Value.InvoiceNumber);
        }
        else // purchase order → purchase bill
        {
            var r = await mediator.Send(new CreatePurchaseInvoiceCommand(so.PartyId, lines.Select(l => new DocumentLineInput(l.ProductId, l.Quantity, l.Rate)).ToList(), null, so.TaxAmount, request.Date.Date, null, null, $"From purchase order {so.Number}", null, null), ct);
            if (r.IsFailure) return Result.Failure<OrderConversionResult>(r.Error);
            result = new OrderConversionResult(OrderTarget.PurchaseInvoice, r.Value.Id, r.Value.DocumentNumber);
        }

        // A requisition stays open after a supplier quotation is raised from it; every other conversion closes the source:
        if (request.Target != OrderTarget.SupplierQuotation) so.MarkConverted($"{(request.Target == OrderTarget.SalesOrder ? "Sales order" : request.Target == OrderTarget.SalesInvoice ? "Sales invoice" : request.Target == OrderTarget.PurchaseOrder ? "Purchase order" : "Purchase invoice")}", result.Id, result.Number, userId);

        // For the order branch, the new order, its lines and the source's converted status all go
        // to the database in this one call.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success(result);
    }
}
