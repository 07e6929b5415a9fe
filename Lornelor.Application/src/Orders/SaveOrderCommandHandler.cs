using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

// One handler covers every kind of order document. The permission, the party
// and the numbering series all follow the kind on the request; the line rules
// are the same for every document.
public sealed class SaveOrderCommandHandler : IRequestHandler<SaveOrderCommand, Result<OrderDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveOrderCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<OrderDto>> Handle(SaveOrderCommand request, CancellationToken ct)
    {
        // Sales documents (quotes and orders) and purchase documents (purchase
        // orders and GRNs) come under separate permissions.
        var sales = OrderDto.IsSales(request.Kind);
        var denied = PermissionGuard.Deny(_currentUser, sales ? "CanCreateInvoice" : "CanCreatePurchase",
            sales ? "make quotations and sales orders" : "make purchase orders");
        if (denied is not null) return Result.Failure<OrderDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<OrderDto>();

        var kind = OrderDto.KindTitle(request.Kind);

        // Something invoiced (part or all of it) can't be re-saved: it has to
        // come out first, or the order and the invoices would stop agreeing.
        if (request.Id is { } via && await PartBilling.HasInvoicesAsync(_db, via, ct))
            return Result.Failure<OrderDto>("Part of this is invoiced, so it can't be changed. Cancel those invoices first.");

        // Sales documents are made out to a customer, purchase documents to a supplier.
        var party = sales
            ? await _db.Customers.AsNoTracking().Where(c => c.Id == request.PartyId && c.CompanyId == companyId).Select(c => c.Name).FirstOrDefaultAsync(ct)
            : await _db.Suppliers.AsNoTracking().Where(s => s.Id == request.PartyId && s.CompanyId == companyId).Select(s => s.Name).FirstOrDefaultAsync(ct);

        // A requisition may be saved without a supplier chosen.
        var partyName = party ?? (request.Kind == OrderKind.PurchaseRequisition && request.PartyId == Guid.Empty ? Requisitions.NoSupplier : null);
        if (partyName is null) return Result.Failure<OrderDto>(sales ? "Choose the customer." : "Choose the supplier.");

        // A line without a product, or with no quantity, is left out, so the
        // screen's blank rows don't end up on the document.
        var lines = request.Lines.Where(l => l.ProductId != Guid.Empty && l.Quantity > 0).ToList();
        if (lines.Count == 0) return Result.Failure<OrderDto>("Add at least one item with a quantity.");
        if (lines.Any(l => l.Rate < 0 || l.TaxPercent < 0 || l.TaxPercent > 100))
            return Result.Failure<OrderDto>("Rates can't be negative and tax is 0 to 100%.");
        // Only the dates are compared, so a due date on the same day passes.
        if (request.DueDate.HasValue && request.DueDate.Value.Date < request.OrderDate.Date)
            return Result.Failure<OrderDto>(request.Kind == OrderKind.Quotation ? "Valid until is before the date." : "Deliver by is before the date.");

        // The same product may sit on several lines, so the ids are made distinct. Otherwise the
        // count check below would fail even when every product exists.
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.CompanyId == companyId)
            .Select(p => new { p.Id, p.Code, p.Name, p.UnitOfMeasure })
            .ToDictionaryAsync(p => p.Id, ct);
        // A product that belongs to another company is not loaded, so it fails here too.
        if (products.Count != ids.Count) return Result.Failure<OrderDto>("A product on the order is not in LORNELOR.");

        // Falls back to the username when there is no user id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);

        OrderDocument order;
        if (request.Id is { } id)
        {
            order = await _db.OrderDocuments.Include(o => o.Lines)
                        .FirstOrDefaultAsync(o => o.Id == id && o.CompanyId == companyId, ct)
                    ?? throw new InvalidOperationException($"{kind} not found.");

            if (order.Status != OrderStatus.Open)
                return Result.Failure<OrderDto>($"{order.Number} is {order.Status.ToString().ToLowerInvariant()} and can't be changed.");

            // All the old lines go; the document is rebuilt from the request, and its line numbers
            // start again at 1.
            _db.OrderDocumentLines.RemoveRange(order.Lines);
        }
        else
        {
            // With typed numbering the user's own number is taken; otherwise
            // the next one in this form's series.
            var number = await NextNumberAsync(_db, companyId, request.Kind, OrderMap.Numbering(options, request.Kind), request.Number, ct);
            if (number.IsFailure) return Result.Failure<OrderDto>(number.Error);

            order = new OrderDocument(companyId, request.Kind, number.Value, _device.DeviceId, userId);
            _db.OrderDocuments.Add(order);
        }

        order.SetDetails(request.OrderDate, request.DueDate, request.PartyId, partyName,
            request.Reference, request.Notes, userId);

        // The counter moves inside the Select, and ToList runs it once, so the lines are numbered
        // 1, 2, 3… in request order. Enumerating the query again would carry on from where it
        // stopped.
        var n = 1;
        var entries = lines.Select(l =>
        {
            var p = products[l.ProductId];
            return new OrderDocumentLine(order.Id, n++, p.Id, p.Code, p.Name,
                string.IsNullOrWhiteSpace(l.Unit) ? p.UnitOfMeasure : l.Unit,
                l.Quantity, l.Rate, l.TaxPercent, _device.DeviceId, userId);
        }).ToList();
        order.ReplaceLines(entries, userId);
        foreach (var line in entries) _db.OrderDocumentLines.Add(line);

        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(OrderMap.ToDto(order));
    }

    // The first number not already used, on this series' format.
    internal static async Task<Result<string>> NextNumberAsync(IApplicationDbContext db, Guid companyId, OrderKind kind, VoucherOptions format, string? typed, CancellationToken ct)
    {
        // Documents that the query filters would hide still hold their numbers, so they are
        // counted here to keep a number from being given out twice.
        var used = await db.OrderDocuments.IgnoreQueryFilters()
            .Where(o => o.CompanyId == companyId && o.Kind == kind)
            .Select(o => o.Number)
            .ToListAsync(ct);
        // Numbers are matched without regard to case, so a typed "so-1" clashes with an existing
        // "SO-1".
        var taken = used.ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!format.AutoNumber)
        {
            if (string.IsNullOrWhiteSpace(typed))
                return Result.Failure<string>("Type the number (numbering is typed in Voucher Configuration).");
            // The typed number is trimmed before the check, and that trimmed form is what gets
            // saved.
            var number = typed.Trim();
            return taken.Contains(number)
                ? Result.Failure<string>($"{number} is already used. Type another number.")
                : Result.Success(number);
        }

        // NumberIn gives null for a number not on this format, and Max over no values is null, so
        // the series starts at 1. If the highest number found is 7, the next tried is 8, and any
        // formatted number already taken is skipped.
        var n = used.Select(format.NumberIn).Max().GetValueOrDefault() + 1;
        while (taken.Contains(format.Format(n))) n++;
        return Result.Success(format.Format(n));
    }
}
