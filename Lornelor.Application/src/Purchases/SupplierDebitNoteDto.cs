namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// A purchase debit note — either a "Debit Note", or an older
/// "purchase return" against an existing bill. The two
/// kinds share one row shape so they can be sorted/filtered as one list.
/// </summary>
public sealed record SupplierDebitNoteDto(
    Guid Id,
    string DocumentNumber,
    string SupplierName,
    decimal SubTotal,
    decimal TaxAmount,
    decimal Amount,
    DateTime DebitDate,
    string Reason,
    string? Memo = null,
    string? BillNumber = null,
    bool IsOldReturn = false,
    decimal RoundOff = 0)
{
    /// <summary>
    /// Display label for the row, picked by IsOldReturn so both kinds can appear in one list.
    /// </summary>
    public string KindText => IsOldReturn ? "Purchase return" : "Debit note";

    /// Older purchase returns cannot be edited.
    public bool CanEdit => !IsOldReturn;
}
