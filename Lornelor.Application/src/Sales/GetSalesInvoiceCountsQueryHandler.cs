/*
 * Counts the active company's sales invoices for each list tab, after applying the request's
 * invoice number and filters. It checks permissions, resolves the company, reads one small
 * projection and counts the buckets in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetSalesInvoiceCountsQueryHandler : IRequestHandler<GetSalesInvoiceCountsQuery, Result<SalesInvoiceCounts>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetSalesInvoiceCountsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<SalesInvoiceCounts>> Handle(GetSalesInvoiceCountsQuery request, CancellationToken cancellationToken)
    {
        // Any one of the three permissions is enough. The request fails only when the user has
        // none of them.
        if (!_currentUser.HasPermission("CanPrintInvoice")
            && !_currentUser.HasPermission("CanCreateInvoice")
            && !_currentUser.HasPermission("CanViewReports"))
            return Result.Failure<SalesInvoiceCounts>("You do not have permission to view invoices.");

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // With no active company, the handler returns all-zero counts as a success, not a failure.
        if (company is null) return Result.Success(new SalesInvoiceCounts(0, 0, 0, 0, 0, 0));

        var query = InvoiceListFilters.Apply(
            InvoiceListFilters.Base(_context, company.Id, request.InvoiceNumber),
            request.Filters);

        // Fetch only the three columns partitioning needs, then bucket in memory: one small projection
        // instead of a COUNT per tab. No Include — this materializes as a single flat read.
        var rows = await query.Select(i => new { i.Status, i.PaymentStatus, Posted = i.FbrPostedOn != null }).ToListAsync(cancellationToken);

        // An invoice is treated as filed only when its status is Submitted.
        static bool IsFbrFiled(DocumentStatus s) => s == DocumentStatus.Submitted;

        // The buckets overlap, so they need not add up to All. For example, a Submitted, Partial
        // invoice with no FbrPostedOn is counted in All, Unpaid and NotPostedToFbr.
        return Result.Success(new SalesInvoiceCounts(
            All: rows.Count,
            Paid: rows.Count(r => IsFbrFiled(r.Status) && r.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Refunded),
            Draft: rows.Count(r => r.Status == DocumentStatus.Draft),
            Unpaid: rows.Count(r => IsFbrFiled(r.Status) && r.PaymentStatus is PaymentStatus.Unpaid or PaymentStatus.Partial),
            NotPostedToFbr: rows.Count(r => IsFbrFiled(r.Status) && !r.Posted),
            PostedToFbr: rows.Count(r => r.Posted)));
    }
}
