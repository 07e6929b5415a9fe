/*
 * Returns one page of the active company's sales invoices for a list view, after a permission
 * check. Handle builds a no-tracking query scoped to that company and narrows it by invoice number
 * or date range, customer, seller, status and column filters. It counts the matches, then sorts
 * and pages them through ApplySort. The page's rows are projected to a small shape and then
 * enriched in memory with recurring flags, creator names, due status, FBR posting state and row
 * numbers. A missing active company gives an empty page, not a failure.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Queries;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetSalesInvoicesQueryHandler : IRequestHandler<GetSalesInvoicesQuery, Result<PagedResult<SalesInvoiceListItemDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    public GetSalesInvoicesQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDateTimeProvider dateTime)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
    }
    public async Task<Result<PagedResult<SalesInvoiceListItemDto>>> Handle(GetSalesInvoicesQuery request, CancellationToken cancellationToken)
    {
        // Any of these permissions grants read access.
        if (!_currentUser.HasPermission("CanPrintInvoice") && !_currentUser.HasPermission("CanCreateInvoice")
            && !_currentUser.HasPermission("CanViewReports"))
            return Result.Failure<PagedResult<SalesInvoiceListItemDto>>("You do not have permission to view invoices.");

        // With no active company, the empty page echoes the raw request Page and PageSize, because
        // clamping happens only after this point.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Success(new PagedResult<SalesInvoiceListItemDto>(Array.Empty<SalesInvoiceListItemDto>(), 0, request.Page, request.PageSize));

        // Out-of-range paging falls back instead of failing: Page -3 becomes 1, and a PageSize of
        // 0 or 150 becomes 20.
        var page = request.Page < 1 ? 1 : request.Page;
        var pageSize = request.PageSize is < 1 or > 100 ? 20 : request.PageSize;
        // The local date (not UTC) is what due-status labels are measured against later.
        var today = _dateTime.LocalNow.Date;

        var query = _context.SalesInvoices.AsNoTracking().Where(i => i.CompanyId == company.Id && !i.IsDeleted);

        var number = request.InvoiceNumber?.Trim();
        if (!string.IsNullOrWhiteSpace(number))
        {
            // A search by invoice number ignores the date range.
            query = InvoiceListFilters.Search(query, number);
        }
        else
        {
            if (request.FromDate.HasValue)
            {
                // Both bounds drop the time of day from the request value and are inclusive.
                var from = request.FromDate.Value.Date;
                query = query.Where(i => i.InvoiceDate >= from);
            }
            if (request.ToDate.HasValue)
            {
                var to = request.ToDate.Value.Date;
                query = query.Where(i => i.InvoiceDate <= to);
            }
        }

        if (request.CustomerId is not null)
            query = query.Where(i => i.CustomerId == request.CustomerId.Value);
        if (!string.IsNullOrWhiteSpace(request.SellerUsername))
        {
            // Both sides are lowered, so the seller name matches regardless of case; an invoice
            // kept under the seller's user id matches too.
            var seller = request.SellerUsername.Trim().ToLower();
            // The matching user ids are loaded into a list of strings first, so that Contains can
            // be compared with the string CreatedBy column inside the database query.
            var sellerIds = (await _context.Users.AsNoTracking().Where(u => u.Username.ToLower() == seller)
                .Select(u => u.Id).ToListAsync(cancellationToken)).ConvertAll(id => id.ToString());
            query = query.Where(i => i.CreatedBy.ToLower() == seller || sellerIds.Contains(i.CreatedBy));
        }

        // An explicit Status filter can return cancelled invoices; without one, they are excluded.
        if (request.Status is { } status)
            query = query.Where(i => i.Status == status);
        else
            query = query.Where(i => i.Status != DocumentStatus.Cancelled); // hide cancelled unless asked

        // Unfinished (draft) POS sales stay off the list.
        query = query.Where(i => !(i.IsPosSale && i.Status == DocumentStatus.Draft));

        // Column filters.
        query = InvoiceListFilters.Apply(query, request.Filter);
        // Two Apply calls, one for the single Filter and one for the Filters collection, narrow
        // the query one after the other.
        query = InvoiceListFilters.Apply(query, request.Filters);

        // The count runs before paging, so totalCount covers every filtered row, not just this
        // page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Skip uses the clamped values, so for page 3 with pageSize 20, rows 41 to 60 are read.
        // LineCount is counted in the query, so the lines themselves are not loaded.
        var invoices = await ApplySort(query, request.SortBy, request.SortDescending)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.CustomerName,
                i.CustomerId,
                i.CreatedBy,
                i.TotalAmount,
                i.PaidAmount,
                i.InvoiceDate,
                i.DueDate,
                i.Status,
                i.PaymentStatus,
                i.IsPosSale,
                i.PaymentMode,
                i.PostToFbr,
                i.FbrPostedOn,
                i.FbrPostError,
                i.FbrInvoiceNumber,
                LineCount = i.Lines.Count
            })
            .ToListAsync(cancellationToken);

        // Flag which entries were generated from a recurring schedule, keyed by source invoice.
        var recurringIds = (await _context.RecurringInvoiceSchedules.AsNoTracking()
            .Where(s => s.CompanyId == company.Id && s.IsActive)
            .Select(s => s.SourceInvoiceId)
            .ToListAsync(cancellationToken)).ToHashSet();

        // Resolve each row's "created by" (user Id stored at save) to the user's full name, falling back to the
        // username. An empty value or an unknown user Id shows "—"; any other raw value is shown as it is.
        var creatorIds = invoices
            .Select(i => Guid.TryParse(i.CreatedBy, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        // The user lookup is skipped when no CreatedBy on the page parses as a Guid. Keys are Guid
        // strings compared ignoring case, so a stored id in upper case still matches.
        var creatorNames = creatorIds.Count == 0
            ? new Dictionary<string, string>()
            : (await _context.Users.AsNoTracking()
                .Where(u => creatorIds.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName, u.Username })
                .ToListAsync(cancellationToken))
                .ToDictionary(u => u.Id.ToString(), u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName,
                    StringComparer.OrdinalIgnoreCase);
        // For example, a known user id gives the full name (or the username if the name is blank),
        // an unknown Guid gives "—", and a non-Guid value such as a plain username is shown
        // unchanged.
        string? ResolveCreator(string? createdBy) =>
            string.IsNullOrWhiteSpace(createdBy) ? "—"
            : (creatorNames.TryGetValue(createdBy, out var name) ? name
               : (Guid.TryParse(createdBy, out _) ? "—" : createdBy));

        // RowNumber continues across pages: on page 2 with pageSize 20, the first row is numbered
        // 21.
        var rowStart = (page - 1) * pageSize;
        var items = invoices.Select((i, index) =>
        {
            // Due status comes from the due date, the payment status and the local date fixed once
            // at the start of Handle.
            var dueStatus = InvoiceDueStatusHelper.Compute(i.DueDate, i.PaymentStatus, today);
            // The outstanding amount is never negative, so an overpaid invoice shows 0. A posted
            // date wins over a stored error when the FBR state is chosen.
            return new SalesInvoiceListItemDto(i.Id, i.InvoiceNumber, i.CustomerName, i.CustomerId, ResolveCreator(i.CreatedBy),
                i.TotalAmount, Math.Max(0, i.TotalAmount - i.PaidAmount), i.InvoiceDate, i.DueDate,
                i.Status, i.PaymentStatus, dueStatus, InvoiceDueStatusHelper.GetLabel(dueStatus),
                i.IsPosSale, i.PaymentMode, recurringIds.Contains(i.Id),
                i.FbrPostedOn.HasValue ? FbrPostingState.Posted
                    : !string.IsNullOrWhiteSpace(i.FbrPostError) ? FbrPostingState.Error
                    : FbrPostingState.NotPosted,
                i.FbrInvoiceNumber, i.LineCount)
            { RowNumber = rowStart + index + 1 };
        }).ToList();

        return Result.Success(new PagedResult<SalesInvoiceListItemDto>(items, totalCount, page, pageSize));
    }

    /// <summary>
    /// Column names must match exactly after trimming. Null, blank or unknown names use the default
    /// order, which ignores the descending flag. InvoiceDate and Status add a second key to settle
    /// ties.
    /// </summary>
    private static IOrderedQueryable<SalesInvoice> ApplySort(IQueryable<SalesInvoice> query, string? sortBy, bool descending) => sortBy?.Trim() switch
    {
        "InvoiceNumber" => descending ? query.OrderByDescending(i => i.InvoiceNumber) : query.OrderBy(i => i.InvoiceNumber),
        "CustomerName"  => descending ? query.OrderByDescending(i => i.CustomerName) : query.OrderBy(i => i.CustomerName),
        "InvoiceDate"   => descending ? query.OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.CreatedOn) : query.OrderBy(i => i.InvoiceDate).ThenBy(i => i.CreatedOn),
        "DueDate"       => descending ? query.OrderByDescending(i => i.DueDate) : query.OrderBy(i => i.DueDate),
        "TotalAmount"   => descending ? query.OrderByDescending(i => i.TotalAmount) : query.OrderBy(i => i.TotalAmount),
        "Status"        => descending ? query.OrderByDescending(i => i.Status).ThenByDescending(i => i.PaymentStatus) : query.OrderBy(i => i.Status).ThenBy(i => i.PaymentStatus),
        "CreatedOn"     => descending ? query.OrderByDescending(i => i.CreatedOn) : query.OrderBy(i => i.CreatedOn),
        // Default: drafts on top, then by invoice date and creation time, latest first.
        _ => query.OrderByDescending(i => i.Status == DocumentStatus.Draft).ThenByDescending(i => i.InvoiceDate).ThenByDescending(i => i.CreatedOn)
    };
}
