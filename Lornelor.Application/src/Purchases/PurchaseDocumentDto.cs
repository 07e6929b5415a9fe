namespace Lornelor.Application.Features.Purchases;

/// <summary>One uniform row of the purchase timeline: a GRN (delivery record) or a
/// Purchase Invoice (bill). Lets the list mix both kinds in one table.</summary>
public record PurchaseDocumentDto(
    Guid Id,
    string DocumentNumber,
    string DocumentType,
    string PartyName,
    decimal TotalAmount,
    DateTime DocumentDate,
    Lornelor.Domain.Enums.DocumentStatus Status)
{
    /// <summary>Only a Final document may be cancelled.</summary>
    public bool CanCancel => Status == Lornelor.Domain.Enums.DocumentStatus.Final;

    /// <summary>A Purchase Invoice (bill).</summary>
    public bool IsBill => DocumentType == "Purchase Invoice";

    /// <summary>A GRN that can be billed — Final ones only.</summary>
    public bool CanMakeBill => DocumentType == "GRN" && Status == Lornelor.Domain.Enums.DocumentStatus.Final;

    /// <summary>A bill that can be paid — Final ones only.</summary>
    public bool CanMakePayment => IsBill && Status == Lornelor.Domain.Enums.DocumentStatus.Final;
}
