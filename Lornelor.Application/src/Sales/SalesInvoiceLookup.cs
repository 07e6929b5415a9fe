using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>Loads a sales invoice the way a command that changes it needs it.</summary>
internal static class SalesInvoiceLookup
{
    /// <summary>
    /// The live invoice of the given company, tracked and with its lines, or null when there is
    /// none (another company's invoice reads as not found).
    /// </summary>
    public static Task<SalesInvoice?> GetForUpdateAsync(
        IApplicationDbContext context, Guid invoiceId, Guid companyId, CancellationToken cancellationToken) =>
        context.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.CompanyId == companyId && !i.IsDeleted, cancellationToken);
}
