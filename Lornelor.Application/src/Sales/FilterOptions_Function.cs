/*
 * Builds the customer and seller option lists used to filter sales invoices for the active
 * company. Customers are the company's non-deleted customer rows, sorted by name. Sellers merge
 * two sources: the creators recorded on the company's non-deleted invoices, mapped from user id to
 * username, and every active, non-deleted, non-support user. Both sources are then de-duplicated
 * without regard to case and sorted.
 */
using System;
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public record GetInvoiceFilterOptionsQuery : IRequest<Result<InvoiceFilterOptionsDto>>;

public sealed class GetInvoiceFilterOptionsQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetInvoiceFilterOptionsQuery, Result<InvoiceFilterOptionsDto>>
{
    public async Task<Result<InvoiceFilterOptionsDto>> Handle(GetInvoiceFilterOptionsQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(context, cancellationToken);
        if (company is null)
        {
            // With no active company the query still succeeds, returning two empty lists rather
            // than a failure.
            return Result.Success(new InvoiceFilterOptionsDto(
                Array.Empty<InvoiceFilterOptionDto>(),
                Array.Empty<InvoiceFilterOptionDto>()));
        }

        var customers = await context.Customers.AsNoTracking()
            .Where(c => c.CompanyId == company.Id && !c.IsDeleted)
            .OrderBy(c => c.Name)
            .Select(c => new InvoiceFilterOptionDto(c.Id.ToString(), c.Name))
            .ToListAsync(cancellationToken);

        // Rows with an empty CreatedBy are excluded so that no blank seller option is produced.
        var sellersFromInvoices = await context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == company.Id && !i.IsDeleted && i.CreatedBy != "")
            .Select(i => i.CreatedBy)
            .Distinct()
            .ToListAsync(cancellationToken);

        var sellersFromUsers = await context.Users.AsNoTracking()
            .Where(u => !u.IsDeleted && u.IsActive && !u.IsLornelorSupport)
            .Select(u => u.Username)
            .ToListAsync(cancellationToken);

        // Invoices keep the seller's user id; the option is the username the seller filter reads.
        var usernames = await context.Users.AsNoTracking().Select(u => new { u.Id, u.Username })
            .ToDictionaryAsync(u => u.Id.ToString(), u => u.Username, StringComparer.OrdinalIgnoreCase, cancellationToken);
        // GetValueOrDefault(s, s) keeps the stored value itself when no user has that id. Distinct
        // ignores case, so "Ana" and "ana" become one option, and the first spelling seen wins,
        // which is the invoice-derived one. Each option uses the name as both its value and its
        // label.
        var sellers = sellersFromInvoices.Select(s => usernames.GetValueOrDefault(s, s))
            .Concat(sellersFromUsers)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .Select(s => new InvoiceFilterOptionDto(s, s))
            .ToList();

        return Result.Success(new InvoiceFilterOptionsDto(customers, sellers));
    }
}
