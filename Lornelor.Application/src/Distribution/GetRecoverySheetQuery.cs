/*
 * Builds a recovery sheet of unpaid posted invoices for one company on a given date, limited to a
 * route, a salesman or both. Customers and open invoices are loaded separately and then joined in
 * memory. Each line gets an age in days and an overdue flag. The sheet can be cut to overdue lines
 * only, and is sorted by customer name and then invoice date.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// The **accountability sheet**: a route's — or a salesman's — open
/// invoices as they stand on one date. The morning the van sets out it
/// says what the salesman should bring back; the same sheet, later, is
/// the record of what he did.
/// <remarks>
/// A credit **overstays** when its age has passed the customer's
/// `CreditDays` — a customer with no credit terms cannot overstay by age.
/// Age is measured from the invoice date; a credit with a due date also
/// overstays the day *after* it.
/// </remarks>
/// </summary>
public sealed record GetRecoverySheetQuery(
    DateTime Date,
    Guid? RouteId = null,
    Guid? SalesmanId = null,
    bool OverdueOnly = false
) : IRequest<Result<IReadOnlyList<RecoveryLineDto>>>;

public sealed class GetRecoverySheetQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetRecoverySheetQuery, Result<IReadOnlyList<RecoveryLineDto>>>
{
    public async Task<Result<IReadOnlyList<RecoveryLineDto>>> Handle(
        GetRecoverySheetQuery request,
        CancellationToken ct
    )
    {
        // Every later query filters by this company id, so nothing runs until the tenant is known.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<RecoveryLineDto>>();

        // With neither filter set, the sheet would cover every open invoice in the company, so at
        // least one filter is required.
        if (request.RouteId is null && request.SalesmanId is null)
            return Result.Failure<IReadOnlyList<RecoveryLineDto>>(
                "Choose a route or a salesman."
            );

        // The time of day is dropped so ages come out in whole calendar days.
        var date = request.Date.Date;
        // Loaded once here and used for each invoice in the salesman filter below.
        var who = await SalesmanOf.LoadAsync(db, companyId, ct);

        // Deleted customers are left out of the dictionary, so the ContainsKey check later drops
        // their invoices as well.
        var customers = db
            .Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted);
        if (request.RouteId is { } rid)
            customers = customers.Where(c => c.RouteId == rid);
        var customerById = await customers.Select(c => new
            {
                c.Id,
                c.Code,
                c.Name,
                c.Address,
                c.Phone,
                c.RouteId,
                c.CreditDays,
            })
            .ToDictionaryAsync(c => c.Id, ct);

        // An invoice is open when its paid amount is still below its total; one with no customer
        // can never join a customer record.
        var invoices = db
            .SalesInvoices.AsNoTracking()
            .Where(i =>
                i.CompanyId == companyId
                && !i.IsDeleted
                && i.Status == DocumentStatus.Posted
                && i.CustomerId != null
                && i.TotalAmount > i.PaidAmount
                && i.InvoiceDate <= date
            );
        // Checking the route in the database keeps invoices from other routes from being counted
        // against the cap below.
        if (request.RouteId is { } onRoute)
            invoices = invoices.Where(i =>
                db.Customers.Any(c => c.Id == i.CustomerId && c.RouteId == onRoute)
            );
        // Ordering before Take means the oldest invoices are the ones kept when the cap is
        // reached.
        var openInvoices = await invoices
            .OrderBy(i => i.InvoiceDate)
            .Take(10000)
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                i.DueDate,
                i.CustomerId,
                i.SalesmanId,
                i.TotalAmount,
                i.PaidAmount,
            })
            .ToListAsync(ct);

        // Route names for every route in the company; an id with no match gives a null name.
        var routes = await db
            .SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // The salesman is worked out from both the invoice's salesman and its customer, and the
        // line is kept only when the result equals the one requested.
        var lines = openInvoices
            .Where(i =>
                customerById.ContainsKey(i.CustomerId!.Value)
                && (request.SalesmanId == null
                    || who.For(i.SalesmanId, i.CustomerId) == request.SalesmanId)
            )
            .Select(i =>
            {
                var c = customerById[i.CustomerId!.Value];
                // For example, an invoice dated the 1st on a sheet for the 11th is 10 days old.
                var days = (date - i.InvoiceDate.Date).Days;
                // With 7 credit days, that 10-day-old invoice is overdue. With 0 credit days, only
                // a due date before the sheet date can make it overdue.
                var overdue =
                    (i.DueDate is { } d && d.Date < date)
                    || (c.CreditDays > 0 && days > c.CreditDays);
                return new RecoveryLineDto(
                    i.Id,
                    i.InvoiceNumber,
                    i.InvoiceDate,
                    c.Id,
                    c.Code,
                    c.Name,
                    c.Address,
                    c.Phone,
                    c.RouteId,
                    c.RouteId is { } routeId
                        ? routes.GetValueOrDefault(routeId)
                        : null,
                    i.TotalAmount,
                    i.PaidAmount,
                    days,
                    c.CreditDays,
                    overdue
                );
            })
            .Where(r => !request.OverdueOnly || r.Overdue)
            .OrderBy(r => r.CustomerName)
            .ThenBy(r => r.InvoiceDate)
            .ToList();

        // An empty list is still a success, not a failure.
        return Result.Success<IReadOnlyList<RecoveryLineDto>>(lines);
    }
}
