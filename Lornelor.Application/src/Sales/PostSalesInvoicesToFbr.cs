using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Batch-post finalized, un-uploaded sales invoices to FBR Pakistan in one gesture.
/// </summary>
public sealed record PostSalesInvoicesToFbrCommand(
    IReadOnlyList<Guid> InvoiceIds
) : IRequest<Result<FbrBatchPostResult>>, ICarriesTax
{
    /// <summary>
    /// Always true, so every batch post is marked as carrying tax; it is readable only through
    /// ICarriesTax.
    /// </summary>
    bool ICarriesTax.CarriesTax => true;
}

/// <summary>
/// Posted counts the invoices sent; Problems holds any issues as text.
/// </summary>
public sealed record FbrBatchPostResult(int Posted, IReadOnlyList<string> Problems);
