using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

/// <summary>One purchase document — just what is needed to find it again.</summary>
public sealed record PurchaseDocumentKey(Guid Id, string DocumentNumber, DateTime Date);

/// <summary>
/// Every purchase document's number and date, oldest intake dates first. The edit screens list
/// their documents from this so their dropdown never forgets one.
/// </summary>
public sealed record GetPurchaseDocumentKeysQuery(bool IsGrn) : IRequest<Result<IReadOnlyList<PurchaseDocumentKey>>>;

/// <summary>
/// Lists a company's non-deleted notes or bills. CreatedOn breaks ties between documents of the
/// same date, so their order stays the same between calls.
/// </summary>
public sealed class GetPurchaseDocumentKeysQueryHandler(IApplicationDbContext context)
  : IRequestHandler<GetPurchaseDocumentKeysQuery, Result<IReadOnlyList<PurchaseDocumentKey>>> {
  public async Task<Result<IReadOnlyList<PurchaseDocumentKey>>> Handle(GetPurchaseDocumentKeysQuery request,
    CancellationToken ct) {
    // With no company in scope an error is returned, not an empty list.
    if (!TenantScope.TryGetCompanyId(out var companyId))
      return TenantScope.MissingCompany<IReadOnlyList<PurchaseDocumentKey>>();
    IReadOnlyList<PurchaseDocumentKey> keys = request.IsGrn
      ? await context.GoodsReceivedNotes.AsNoTracking()
        .Where(g => g.CompanyId == companyId && !g.IsDeleted)
        .OrderBy(g => g.ReceivedDate).ThenBy(g => g.CreatedOn)
        .Select(g => new PurchaseDocumentKey(g.Id, g.DocumentNumber, g.ReceivedDate)).ToListAsync(ct)
      : await context.PurchaseInvoices.AsNoTracking()
        .Where(i => i.CompanyId == companyId && !i.IsDeleted)
        .OrderBy(i => i.InvoiceDate).ThenBy(i => i.CreatedOn)
        .Select(i => new PurchaseDocumentKey(i.Id, i.DocumentNumber, i.InvoiceDate)).ToListAsync(ct);
    return Result.Success(keys);
  }
}
