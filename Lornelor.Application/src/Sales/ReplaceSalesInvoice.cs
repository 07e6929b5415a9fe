using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Edits an issued sales invoice: void the original, then issue the edited document as a new
/// one carrying the same document number forward.
///
/// * The void runs through <see cref="VoidSalesInvoiceCommand"/>; the original is kept, renumbered
///   onto a free number, and the pending charges it had billed are re-billed to the replacement.
/// * The issue runs through the ordinary create path; the source order and load sheet are
///   re-linked to the replacement.
///
/// Any amount already received against the invoice moves to the replacement: the edit must stay a
/// credit invoice (<c>PaymentMode: null</c>), and it is refused if the new total is below what was
/// received. Receipts and receipt allocation lines pointing at the original are moved onto the
/// replacement.
/// </summary>
public sealed record ReplaceSalesInvoiceCommand(Guid InvoiceId, CreateFullSalesInvoiceCommand Invoice)
    : IRequest<Result<SalesInvoiceDto>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing, INeedsApproval, ICarriesTax
{
    /// <summary>
    /// True when any tax amount is positive or PostToFbr is set, even if every amount is zero.
    /// </summary>
    bool ICarriesTax.CarriesTax =>
        Invoice.SalesTaxAmount > 0m || Invoice.FurtherTaxAmount > 0m ||
        Invoice.FedPayableAmount > 0m || Invoice.AdvanceTaxAmount > 0m ||
        Invoice.PostToFbr;

    DateTime? ICarriesTax.TaxDate => Invoice.InvoiceDate;

    Guid? ICarriesTax.TaxSourceInvoiceId => InvoiceId;

    public DateTime? PostingDate => Invoice.InvoiceDate;

    /// <summary>
    /// The approval amount is the lines plus all taxes less the discount. For example, lines of
    /// 1,000 with sales tax of 170 and a discount of 50 give 1,120.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        Document: "sales-invoice",
        Action: ApprovalAction.Edit,
        ApprovalDocuments.LinesTotal(Invoice.Lines) + Invoice.SalesTaxAmount +
                   Invoice.FurtherTaxAmount + Invoice.FedPayableAmount + Invoice.AdvanceTaxAmount -
                   Invoice.DiscountAmount,
        Description: $"{Invoice.Lines.Count} line(s)",
        Date: Invoice.InvoiceDate,
        TargetId: InvoiceId,
        TargetNumber: Invoice.KeepNumber,
        CustomerId: Invoice.CustomerId)
    {
        // The queue lists the invoice's stored number so the row matches what the person recognises.
        Lookup = async (IApplicationDbContext db, CancellationToken ct) => new ApprovalFacts(
            null,
            await db.SalesInvoices.Where(i => i.Id == InvoiceId).Select(i => (string?)i.InvoiceNumber)
                .FirstOrDefaultAsync(ct),
            null)
    };
}

public sealed class ReplaceSalesInvoiceCommandHandler : IRequestHandler<ReplaceSalesInvoiceCommand, Result<SalesInvoiceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ISender _mediator;
    private readonly ICurrentUserService _currentUser;

    public ReplaceSalesInvoiceCommandHandler(
        IApplicationDbContext context, ISender mediator, ICurrentUserService currentUser)
    {
        _context = context;
        _mediator = mediator;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Order matters here. The original is voided and renumbered before the replacement is issued.
    /// The source order, charges, load sheet, received amount and receipts move across only after
    /// the issue succeeds.
    /// </summary>
    public async Task<Result<SalesInvoiceDto>> Handle(ReplaceSalesInvoiceCommand request, CancellationToken ct)
    {
        // One approval covers both the void below and the issue inside — only this save's one
        // approval ticket decides whether to hold, queue or pass.
        using var steps = VoucherApprovals.RunDocument(request);

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<SalesInvoiceDto>();
        }

        var old = await _context.SalesInvoices.FirstOrDefaultAsync(
            i => i.Id == request.InvoiceId && i.CompanyId == companyId && !i.IsDeleted, ct);
        if (old == null)
        {
            return Result.Failure<SalesInvoiceDto>("Invoice not found.");
        }

        if (request.Invoice.Lines.Count == 0)
        {
            return Result.Failure<SalesInvoiceDto>("Add a product line.");
        }

        if (request.Invoice.SaveAsDraft)
        {
            return Result.Failure<SalesInvoiceDto>("Confirm the changes: an edited invoice isn't kept as a draft.");
        }

        var denied = EditSteps.DenyEdit(_currentUser, "CanEditInvoice", "invoices");
        if (denied != null)
        {
            return Result.Failure<SalesInvoiceDto>(denied);
        }

        var number = old.InvoiceNumber;
        // Captured before the payment is reversed below, because this is the amount later carried
        // to the replacement. Money collected on issue isn't carried: the void takes it back out
        // of cash or bank, and the replacement collects as its own payment mode says.
        var received = old.IsCollectedOnIssue ? 0m : old.PaidAmount;
        // Editing never touches the receipt or the customer register: the invoice either becomes —
        // or stays — a credit invoice with the outstanding balance intact, and the issued
        // replacement is paid for that amount below.
        if (received > 0m && request.Invoice.PaymentMode is not null)
        {
            return Result.Failure<SalesInvoiceDto>(
                $"{received:N2} is already received against {number}, so it stays a credit invoice.");
        }

        // Take the received amount off the original before the void; it is carried onto the
        // replacement below.
        if (received > 0m)
        {
            old.RecordPayment(-received, _currentUser.UserId?.ToString() ?? _currentUser.Username);
        }

        // Taken before the void so the re-link below uses the original's links as they stood.
        var sourceOrder = old.SourceOrderId;
        var loadSheet = old.LoadSheetId;
        // The ids are collected now because the void frees these charges, and after that they no
        // longer point at the original.
        var pending = await _context.PendingCharges
            .Where(c => c.BilledInvoiceId == old.Id)
            .Select(c => c.Id)
            .ToListAsync(ct);

        // The void frees those charges; the issue below re-bills them.
        using (EditSteps.Run())
        {
            var voided = await _mediator.Send(
                new VoidSalesInvoiceCommand(old.Id, "Edited", old.InvoiceDate.Date), ct);
            if (voided.IsFailure)
            {
                return Result.Failure<SalesInvoiceDto>(voided.Error);
            }
        }

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Park the kept document on a number no invoice uses — the edited one files under
        // the number it replaces.
        old.RenumberAsEdited(await EditedNumber.FreeAsync(number,
            n => _context.SalesInvoices.IgnoreQueryFilters().AnyAsync(
                i => i.CompanyId == companyId && i.InvoiceNumber == n, ct)), userId);
        // Saved before the issue so the original number is already released when the create path
        // files under it.
        await _context.SaveChangesAsync(userId, ct);

        // KeepNumber makes the create path reuse the original number, and InvoiceNumber is cleared
        // so no typed number competes with it.
        var saved = await _mediator.Send(request.Invoice with { KeepNumber = number, InvoiceNumber = null }, ct);
        // The replacement is reloaded only when there is an order or a charge to re-link.
        if (saved.IsSuccess &&
            (sourceOrder != null || pending.Count > 0))
        {
            var invoice = await _context.SalesInvoices.FirstAsync(i => i.Id == saved.Value.Id, ct);
            invoice.SetSourceOrder(sourceOrder, userId);
            foreach (var charge in await _context.PendingCharges
                         .Where(c => pending.Contains(c.Id))
                         .ToListAsync(ct))
            {
                charge.MarkBilled(saved.Value.Id, userId);
            }

            await _context.SaveChangesAsync(userId, ct);
        }

        if (saved.IsSuccess &&
            loadSheet is { } sheetId)
        {
            await LoadSheetInvoices.EditedAsync(_context, sheetId, saved.Value.Id, userId, ct);
            await _context.SaveChangesAsync(userId, ct);
        }

        // With nothing received, there is no money or receipt to move.
        if (saved.IsFailure ||
            received <= 0m)
        {
            return saved;
        }

        // Carry the money onto the issued replacement.
        if (saved.Value.TotalAmount < received)
        {
            // A receipt of 500 against a new total of 450 is refused, while a new total of exactly
            // 500 is accepted.
            return Result.Failure<SalesInvoiceDto>(
                $"{received:N2} is already received against {number}, more than the new total of " +
                $"{saved.Value.TotalAmount:N2}. Change or cancel the receipt first.");
        }

        var edited = await _context.SalesInvoices.FirstAsync(i => i.Id == saved.Value.Id, ct);
        // A receipt of 300 against an edited total of 1,000 leaves 700 outstanding on the
        // replacement.
        edited.RecordPayment(received, userId);

        // Point every receipt still linked to the voided original at the replacement.
        foreach (var receipt in await _context.CustomerReceipts
                     .Where(r => r.SalesInvoiceId == old.Id && !r.IsDeleted)
                     .ToListAsync(ct))
        {
            receipt.LinkInvoice(edited.Id);
        }

        // A multi-document receipt carries the same link on its own allocation lines.
        foreach (var allocation in await _context.VoucherLines
                     .Where(l => l.SalesInvoiceId == old.Id && !l.IsDeleted)
                     .ToListAsync(ct))
        {
            allocation.MoveToInvoice(edited.Id);
        }

        await _context.SaveChangesAsync(userId, ct);
        return saved;
    }
}
