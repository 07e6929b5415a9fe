/*
 * Loads one purchase document for its edit screen: a goods received note when request.IsGrn is
 * set, otherwise a purchase invoice, limited to the tenant's company and skipping soft-deleted
 * rows. Either branch builds a PurchaseDocumentDetailDto whose lines are the non-deleted ones
 * ordered by LineNumber. Each branch also derives a text saying why the document can't be edited,
 * or null when it can. The invoice branch also looks up its warehouse, its linked GRN number, its
 * GD and the charges from its landed cost.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Inventory;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

public sealed class GetPurchaseDocumentQueryHandler(IApplicationDbContext context)
  : IRequestHandler<GetPurchaseDocumentQuery, Result<PurchaseDocumentDetailDto>> {
  public async Task<Result<PurchaseDocumentDetailDto>> Handle(GetPurchaseDocumentQuery request,
    CancellationToken ct) {
    // Without a company in scope no query runs and the MissingCompany result is returned.
    if (!TenantScope.TryGetCompanyId(out var companyId))
      return TenantScope.MissingCompany<PurchaseDocumentDetailDto>();
    if (request.IsGrn) {
      var grn = await context.GoodsReceivedNotes
        .AsNoTracking().Include(g => g.Lines)
        .FirstOrDefaultAsync(g => g.Id == request.Id && g.CompanyId == companyId && !g.IsDeleted, ct);
      if (grn is null) return Result.Failure<PurchaseDocumentDetailDto>("Goods received note not found.");

      // Only the number of the first non-deleted, non-cancelled bill pointing at this GRN is read;
      // the query has no ordering.
      var billNumber = await context.PurchaseInvoices.AsNoTracking()
        .Where(i => i.GoodsReceivedNoteId == grn.Id && !i.IsDeleted && i.Status != DocumentStatus.Cancelled)
        .Select(i => i.DocumentNumber).FirstOrDefaultAsync(ct);
      // Cancellation is checked first, so a cancelled GRN that also has a bill reports "It is
      // cancelled."
      var notEditable = grn.Status == DocumentStatus.Cancelled ? "It is cancelled."
        : billNumber != null ? $"It is billed on {billNumber}. Edit (or cancel) the bill first."
        : null;

      // A GRN has no due date, supplier bill numbers, notes, tax or paid amount, so those slots
      // get null or 0m. The slot that holds the linked GRN number for an invoice holds the bill
      // number here.
      return Result.Success(new PurchaseDocumentDetailDto(grn.Id, IsGrn: true, grn.DocumentNumber, grn.Status,
        grn.SupplierId, grn.WarehouseId, grn.ReceivedDate, null, null, null, null,
        0m, grn.TotalAmount, 0m, null,
        billNumber,
        grn.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).Select(l => new PurchaseDocumentDetailLineDto(
          l.ProductId, l.Quantity, l.UnitPrice, null, null, null, null, null, null, 0m,
          l.BatchNo, l.ExpiryDate, l.Serials, 0m, 0m)).ToList(),
        notEditable, null, null));
    }

    var invoice = await context.PurchaseInvoices.AsNoTracking().Include(b => b.Lines)
      .FirstOrDefaultAsync(b => b.Id == request.Id && b.CompanyId == companyId && !b.IsDeleted, ct);
    if (invoice is null) return Result.Failure<PurchaseDocumentDetailDto>("Purchase invoice not found.");

    // Any of the bill's ledger rows says where the goods were received.
    var warehouseId = await context.StockLedgerEntries.AsNoTracking()
      .Where(e => e.ReferenceType == DocumentReferenceType.PurchaseInvoice && e.ReferenceId == invoice.Id)
      .Select(e => (Guid?)e.WarehouseId).FirstOrDefaultAsync(ct);
    string? grnNumber = null;
    // Only a bill made from a GRN has a GRN number to show.
    if (invoice.GoodsReceivedNoteId is { } grnId) {
      grnNumber = await context.GoodsReceivedNotes.AsNoTracking()
        .Where(g => g.Id == grnId).Select(g => g.DocumentNumber).FirstOrDefaultAsync(ct);
      // The ??= runs this query only when no ledger row gave a warehouse, so the GRN's warehouse
      // is the fallback.
      warehouseId ??= await context.GoodsReceivedNotes.AsNoTracking()
        .Where(g => g.Id == grnId).Select(g => (Guid?)g.WarehouseId).FirstOrDefaultAsync(ct);
    }

    var returns = await context.SupplierReturns.AsNoTracking()
      .AnyAsync(r => r.PurchaseInvoiceId == invoice.Id && !r.IsDeleted && r.Status != DocumentStatus.Cancelled, ct);
    var gdNumber = await ImportGdOwnership.GdNumberAsync(context, invoice.Id, ct);
    // Checks run in order of cancelled, GD, then returns, so a bill that belongs to a GD and also
    // has returns shows the GD message.
    var notEditableBill = invoice.Status == DocumentStatus.Cancelled ? "It is cancelled."
      : gdNumber != null ? $"It belongs to GD {gdNumber}: change it on Purchasing › Import Purchase (GD)."
      : returns ? "Goods have been returned against it. Cancel the return first."
      : null;

    return Result.Success(new PurchaseDocumentDetailDto(invoice.Id, IsGrn: false, invoice.DocumentNumber, invoice.Status,
      invoice.SupplierId, warehouseId, invoice.InvoiceDate, invoice.DueDate,
      invoice.SupplierBillNumber, invoice.SupplierFbrInvoiceNumber, invoice.Notes, invoice.TaxAmount, invoice.TotalAmount,
      invoice.PaidAmount, invoice.GoodsReceivedNoteId, grnNumber,
      invoice.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).Select(l => new PurchaseDocumentDetailLineDto(
        l.ProductId, l.Quantity, l.UnitPrice, l.UnitOfMeasure, l.DisplayQuantity, l.DisplayUnit, l.LineDescription,
        l.SroScheduleNo, l.SroItemSerialNo, l.RetailPrice, l.BatchNo, l.ExpiryDate, l.Serials,
        l.SchemeRate, l.DiscountAmount)).ToList(),
      notEditableBill, invoice.Tag, PurchaseBillExtras.Of(invoice,
        await BillChargesAsync(companyId, invoice, ct))));
  }

  /// <summary>The charges recorded by the bill's landed cost.</summary>
  private async Task<IReadOnlyList<LandedCharge>> BillChargesAsync(Guid companyId,
    Domain.Entities.PurchaseInvoice invoice, CancellationToken ct) {
    // The landed cost must carry the number derived from the bill's number and list this invoice's
    // id in its PurchasesJson text; the first match is used.
    var number = LandedCostWork.BillChargesNumber(invoice.DocumentNumber);
    var charges = await context.LandedCosts.AsNoTracking()
      .Where(l => l.CompanyId == companyId && !l.IsDeleted && l.DocumentNumber == number
        && l.PurchasesJson.Contains(invoice.Id.ToString())).FirstOrDefaultAsync(ct);
    // When no landed cost matches, the bill has no charges and an empty list is returned.
    return charges is null ? [] : LandedCharges.Read(charges.ChargesJson);
  }
}
