/*
 * Creates a goods dispatch note for one customer and warehouse. The command exposes an approval
 * ticket for posting, whose amount comes from the lines. The handler checks permission and that
 * there is an active company and at least one line. It also checks that the customer and warehouse
 * belong to that company and are not deleted. It then takes the next document number and builds
 * the note, with one line per input that copies the product's code and name. It adds the note to
 * the context, saves once, and returns a summary DTO. Any failed check returns before the note is
 * added.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Sales;

/// <summary>Create a dispatch note (<see cref="GoodsDispatchNote"/>).</summary>
public sealed record CreateGdnCommand(
    Guid CustomerId,
    Guid WarehouseId,
    IReadOnlyList<DocumentLineInput> Lines,
    string? Reference = null,
    DateTime? Date = null) : IRequest<Result<GoodsDispatchNoteDto>>, INeedsApproval
{
    /// <summary>
    /// Without a reference, the ticket text is the line count; for example, three lines give "3
    /// line(s)".
    /// </summary>
    Vouchers.ApprovalTicket INeedsApproval.Approval => new("gdn",
        ApprovalAction.Post, Vouchers.ApprovalDocuments.LinesTotal(Lines),
        Reference ?? $"{Lines.Count} line(s)", Date, CustomerId: CustomerId);
}

public sealed class CreateGdnCommandHandler : IRequestHandler<CreateGdnCommand, Result<GoodsDispatchNoteDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public CreateGdnCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
    }

    public async Task<Result<GoodsDispatchNoteDto>> Handle(
        CreateGdnCommand request, CancellationToken cancellationToken)
    {
        var deny = PermissionGuard.Deny(_currentUser, nameof(PermissionName.CanCreateInvoice), "dispatch goods");
        if (deny is not null) return Result.Failure<GoodsDispatchNoteDto>(deny);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<GoodsDispatchNoteDto>("No active company for this account. Please sign in again.");
        // The empty-lines check runs before any database lookup, so an empty request costs no
        // queries.
        if (request.Lines.Count == 0)
            return Result.Failure<GoodsDispatchNoteDto>("Add at least one line.");

        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.CompanyId == company.Id && !c.IsDeleted,
                cancellationToken);
        if (customer is null) return Result.Failure<GoodsDispatchNoteDto>("Customer not found.");

        var warehouseExists = await _context.Warehouses
            .AnyAsync(w => w.Id == request.WarehouseId && w.CompanyId == company.Id && !w.IsDeleted, cancellationToken);
        if (!warehouseExists) return Result.Failure<GoodsDispatchNoteDto>("Warehouse not found.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var docNo = await DocumentNumbers.NextGdnAsync(_context, company.Id, cancellationToken);
        // Only the calendar day is kept; with no date given, a local time of 14:30 becomes
        // midnight of that day.
        var date = (request.Date ?? _dateTime.LocalNow).Date;

        var gdn = new GoodsDispatchNote(company.Id, docNo, request.CustomerId, request.WarehouseId, date,
            request.Reference, deviceId: _deviceService.DeviceId, createdBy: userId);

        var lineNo = 1;
        foreach (var line in request.Lines)
        {
            // Each product is queried separately. One missing or foreign product fails the whole
            // command, and the partly built note is dropped.
            var product = await _context.Products
                .FirstOrDefaultAsync(p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted,
                    cancellationToken);
            if (product is null) return Result.Failure<GoodsDispatchNoteDto>("Product not found.");

            // The code and name are copied onto the line at dispatch time, while quantity and unit
            // price are taken as the caller sent them.
            gdn.AddLine(new GoodsDispatchNoteLine(gdn.Id, lineNo++, product.Id, product.Code, product.Name,
                line.Quantity, line.UnitPrice, _deviceService.DeviceId, userId));
        }

        _context.GoodsDispatchNotes.Add(gdn);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // The total is read from the note after all lines were added, and the status is returned
        // both as the enum and as its name.
        return Result.Success<GoodsDispatchNoteDto>(new GoodsDispatchNoteDto(
            gdn.Id, docNo, customer.Name, gdn.TotalAmount, date, gdn.Status, gdn.Status.ToString()));
    }
}
