/*
 * Stores one line of a voucher: the owning voucher id, its position, an optional sales or purchase
 * invoice, and an account id with a copied code and name. It also carries separate amount, debit
 * and credit figures. The constructor keeps every value as passed apart from narration, which is
 * trimmed, or nulled when blank. The small mutators afterwards re-point the line without updating
 * ModifiedOn or ModifiedBy, unlike the setters on Voucher.
 */
namespace Lornelor.Domain.Entities;

/// <summary>One debit/credit line of a Payment, Received or Journal voucher.</summary>
public sealed class VoucherLine : Lornelor.Domain.Entities.BaseEntity
{
    private VoucherLine()
    {
    }

    public VoucherLine(System.Guid voucherId, int lineNumber, System.Guid? salesInvoiceId, System.Guid? purchaseInvoiceId, string? documentNumber, System.Guid? accountId, string? accountCode, string? accountName, decimal amount, decimal debitAmount, decimal creditAmount, string? narration, string? deviceId, string? createdBy)
    {
        VoucherId = voucherId;
        LineNumber = lineNumber;
        SalesInvoiceId = salesInvoiceId;
        PurchaseInvoiceId = purchaseInvoiceId;
        DocumentNumber = documentNumber;
        AccountId = accountId;
        AccountCode = accountCode;
        AccountName = accountName;
        // Amount, DebitAmount and CreditAmount are each stored as given, and none is derived from
        // another here.
        Amount = amount;
        DebitAmount = debitAmount;
        CreditAmount = creditAmount;
        Narration = string.IsNullOrWhiteSpace(narration) ? null : narration.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public System.Guid VoucherId { get; private set; }

    public int LineNumber { get; private set; }

    public System.Guid? SalesInvoiceId { get; private set; }

    public System.Guid? PurchaseInvoiceId { get; private set; }

    public string? DocumentNumber { get; private set; }

    public System.Guid? AccountId { get; private set; }

    public string? AccountCode { get; private set; }

    public string? AccountName { get; private set; }

    public decimal Amount { get; private set; }

    public decimal DebitAmount { get; private set; }

    public decimal CreditAmount { get; private set; }

    public string? Narration { get; private set; }

    public System.Guid? LinkedRecordId { get; private set; }
    public void LinkRecord(System.Guid recordId) { LinkedRecordId = recordId; }
    public void MoveToInvoice(System.Guid salesInvoiceId) { SalesInvoiceId = salesInvoiceId; }
    public void MoveToBill(System.Guid purchaseInvoiceId) { PurchaseInvoiceId = purchaseInvoiceId; }
    /// <summary>
    /// Changes only the code, so AccountId and AccountName keep their old values. MoveToAccount
    /// below replaces all three together.
    /// </summary>
    public void Relabel(string? accountCode) { AccountCode = accountCode; }
    public void MoveToAccount(System.Guid accountId, string? accountCode, string? accountName) { AccountId = accountId; AccountCode = accountCode; AccountName = accountName; }
    public System.Guid? CostCentreId { get; private set; }
    /// <summary>
    /// Passing null clears the cost centre.
    /// </summary>
    public void SetCostCentre(System.Guid? costCentreId) { CostCentreId = costCentreId; }
}
