using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The handler fills CreditDate from each row's Date. CanEdit treats a blank or whitespace-only
/// FbrInvoiceNumber as not stamped.
/// </summary>
public record CustomerCreditNoteDto(
    Guid Id,
    string DocumentNumber,
    Guid CustomerId,
    string CustomerName,
    decimal Amount,
    DateTime CreditDate,
    string Reason,
    string? Memo = null,
    string? InvoiceNumber = null,
    string? FbrInvoiceNumber = null,
    bool IsOldReturn = false)
{
    /// <summary>
    /// Kind: legacy IsOldReturn rows are sales returns, doc-series credit notes are credit notes.
    /// </summary>
    public string KindText => IsOldReturn ? "Sales return" : "Credit note";

    /// <summary>
    /// Editable? Legacy old-return rows are not editable here, and an FBR-stamped note is sealed.
    /// </summary>
    public bool CanEdit => !IsOldReturn && string.IsNullOrWhiteSpace(FbrInvoiceNumber);
}
