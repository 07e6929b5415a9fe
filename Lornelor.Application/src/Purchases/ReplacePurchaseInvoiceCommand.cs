using System;
using System.Linq;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Replace a PurchaseInvoice bill with a new version of the same bill.
/// </summary>
public sealed record ReplacePurchaseInvoiceCommand(Guid BillId, CreatePurchaseInvoiceCommand Bill)
    : IRequest<Result<PurchaseDocumentDto>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing, INeedsApproval, ICarriesTax
{
    /// <summary>
    /// True when the bill carries any tax. Includes further tax etc. from
    /// <see cref="CreatePurchaseInvoiceCommand.Extras" /> when populated.
    /// </summary>
    bool ICarriesTax.CarriesTax =>
        Bill.TaxAmount > 0
        || Bill.Extras is { FurtherTax: > 0 }
        || Bill.Extras is { AdvanceTax: > 0 };

    /// <summary>Tax date — the posting date.</summary>
    DateTime? ICarriesTax.TaxDate => Bill.Date;

    /// <summary>The bill being replaced.</summary>
    Guid? ICarriesTax.TaxSourceInvoiceId => BillId;

    /// <inheritdoc />
    ApprovalTicket INeedsApproval.Approval => new(
        "purchase-invoice",
        ApprovalAction.Replace,
        ApprovalDocuments.LinesTotal(Bill.Lines) + Bill.TaxAmount + (Bill.Extras?.NetAddition ?? 0m),
        $"{Bill.Lines.Count} line(s)",
        Bill.Date,
        BillId,
        Bill.KeepNumber,
        SupplierId: Bill.SupplierId)
    {
        Lookup = async (IApplicationDbContext db, System.Threading.CancellationToken ct) =>
        {
            // Reads the document number as stored for the bill being replaced, not anything
            // carried in the new version. Only that column is selected, so the full invoice is
            // never loaded. If no invoice has this BillId, the default value for the number's type
            // comes back instead of an error.
            var recordedNumber = await db.PurchaseInvoices
                .Where(i => i.Id == BillId)
                .Select(i => i.DocumentNumber).FirstOrDefaultAsync(ct);
            // Only the recorded number is supplied; the other two facts are left null.
            return new ApprovalFacts(null, recordedNumber, null);
        }
    };

    /// <summary>
    /// The bill's posting date (<see cref="IPostsToBooks" />).
    /// </summary>
    public DateTime? PostingDate => Bill.Date;
}
