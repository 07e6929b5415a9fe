// The second copy that stood in GetCreditNoteSourcesQueryHandler.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
namespace Lornelor.Application.Features.Sales;

/// <summary>What a note can offset on one invoice: value + tax headroom + true per-product balance.</summary>
public sealed record GetCreditNoteSourcesQuery(
    Guid CompanyId,
    Guid CustomerId,
    // Create &/or edit: when set, that note's OWN lines don't count as previously
    // used — so editing a note's lines (e.g. restoring a just-deleted row) can't
    // be blocked by the same line the client already passes as TargetLineId.
    Guid? ExceptNoteId = null,
    int Take = 200) : IRequest<Result<IReadOnlyList<NoteSourceDto>>>;

public sealed record NoteSourceLineDto(
    Guid ProductId, string ProductName,
    decimal LineQuantity,    // gross quantity on the original invoice line
    decimal Remaining,       // gross qty still uncredited — an edit of an existing
                             // note line can't exceed this + its own previous qty
    decimal UnitPrice);

public sealed record NoteSourceDto(
    Guid InvoiceId, string InvoiceNumber, DateTime InvoiceDate,
    decimal ValueExcludingSalesTax, decimal TaxAmount, decimal TotalAmount,
    string? FbrInvoiceNumber,
    IReadOnlyList<NoteSourceLineDto> Lines,
    // The invoice's own further-tax/FED/advance-tax, reported separately.
    decimal FurtherTaxAmount,
    // Rounding back-adjustment OWED by this invoice, if an earlier note or
    // return hasn't already carried it.
    decimal RoundOffAmount);

