/*
 * A flattened sales invoice row for list and report screens, with calculated properties built from
 * the constructor values. The permission flags (edit, void, post to FBR, remind, record payment,
 * print) depend on document status, payment status, payment mode, balance, the POS flag and FBR
 * fields. The labels, colours and formatted strings come from the same values. Several flags build
 * on each other, so changing IsDraft, IsVoided or IsPaid changes many outputs.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed partial record SalesInvoiceListItemDto(
    Guid Id,
    string InvoiceNumber,
    string CustomerName,
    Guid? CustomerId,
    string SellerName,
    decimal TotalAmount,
    decimal BalanceDue,
    DateTime InvoiceDate,
    DateTime? DueDate,
    DocumentStatus Status,
    PaymentStatus PaymentStatus,
    InvoiceDueStatus DueStatus,
    string DueStatusLabel,
    bool IsPosSale,
    InvoicePaymentMode? PaymentMode,
    bool IsRecurring = false,
    FbrPostingState FbrState = FbrPostingState.NotPosted,
    string? FbrInvoiceNumber = null,
    int LineCount = 0)
{
    /// <summary>
    /// Init-only and not a constructor parameter, so it is set with an object initializer or a
    /// with-expression, and stays 0 otherwise.
    /// </summary>
    public int RowNumber { get; init; }

    /// <summary>
    /// CreditApply counts as settled, so such invoices get the paid chip colours and cannot be
    /// reminded.
    /// </summary>
    public bool IsPaid => PaymentStatus is PaymentStatus.Paid or PaymentStatus.CreditApply;

    public bool IsDraft => Status == DocumentStatus.Draft;

    public bool IsVoided => Status == DocumentStatus.Void;

    /// <summary>Open normal invoice drafts only — never restart a POS draft.</summary>
    public bool CanContinueEditing => IsDraft && !IsPosSale;

    /// <summary>
    /// A confirmed invoice stays postable in any FBR state except Posted.
    /// </summary>
    public bool CanPostToFbr => Status == DocumentStatus.Confirmed && FbrState != FbrPostingState.Posted;

    /// <summary>
    /// CanShare is combined with an unpaid status and a positive balance.
    /// </summary>
    public bool CanRemind => CanShare && !IsPaid && BalanceDue > 0;

    /// <summary>
    /// A confirmed non-POS invoice is voidable only if nothing was collected. For example, with
    /// TotalAmount 500, BalanceDue 500, Unpaid and no mode it is voidable, but with BalanceDue 300
    /// it is not.
    /// </summary>
    public bool CanVoid =>
        !IsVoided &&
        (IsDraft ||
         (Status == DocumentStatus.Confirmed &&
          (IsPosSale ||
           (PaymentStatus == PaymentStatus.Unpaid &&
            PaymentMode == null &&
            BalanceDue >= TotalAmount))));

    /// <summary>
    /// An FBR invoice number, a POS sale or a recorded payment mode each block editing after
    /// confirmation.
    /// </summary>
    public bool CanEditConfirmed =>
        Status == DocumentStatus.Confirmed &&
        string.IsNullOrEmpty(FbrInvoiceNumber) &&
        !IsPosSale &&
        PaymentMode == null;

    /// <summary>Single label for list/detail status chip (avoids Draft + Unpaid contradiction).</summary>
    public string StatusDisplay =>
        IsDraft ? "Draft" : IsVoided ? "Voided" : StatusLabel;

    /// <summary>
    /// Voided takes priority over Draft, and then payment status decides the colour. Any status not
    /// listed, such as Unpaid, uses the default colour.
    /// </summary>
    public string StatusChipBackground =>
        IsVoided
            ? "#FEE2E2"
            : IsDraft
                ? "#F1F5F9"
                : PaymentStatus switch
                {
                    PaymentStatus.PartiallyPaid => "#FFEDD5",
                    PaymentStatus.Paid => "#DCFCE7",
                    PaymentStatus.CreditApply => "#DCFCE7",
                    _ => "#EDE9FE"
                };

    /// <summary>
    /// The text colour follows the same order and cases as the background.
    /// </summary>
    public string StatusChipForeground =>
        IsVoided
            ? "#DC2626"
            : IsDraft
                ? "#475569"
                : PaymentStatus switch
                {
                    PaymentStatus.PartiallyPaid => "#C2410C",
                    PaymentStatus.Paid => "#15803D",
                    PaymentStatus.CreditApply => "#15803D",
                    _ => "#6D28D9"
                };

    /// <summary>
    /// The order matters. A POS draft skips the first branch and gets the POS reprint hint.
    /// </summary>
    public string ListActionHint =>
        CanContinueEditing ? "Tap to continue editing" :
        IsVoided ? "Voided — view only" :
        IsPosSale ? "Tap to reprint POS receipt" :
        "Tap to reprint invoice";

    public bool CanPrint => Status != DocumentStatus.Void;

    public string PrintActionLabel =>
        IsPosSale ? "Reprint" : "Reprint";

    /// <summary>
    /// CanPrint is false only for Void, so "Open" appears only on voided invoices.
    /// </summary>
    public string OpenActionLabel =>
        CanContinueEditing ? "Edit" :
        CanPrint ? "Reprint" :
        "Open";

    public string StatusLabel => Status.ToString();

    public string PaymentStatusLabel => SalesInvoicePaymentHelper.FormatPaymentStatusLabel(PaymentStatus);

    public string? PaymentModeLabel => SalesInvoicePaymentHelper.FormatPaymentModeLabel(PaymentMode);

    /// <summary>
    /// The mode label is added only when it is non-null.
    /// </summary>
    public string PaymentSummary => PaymentModeLabel is { } mode
        ? $"{PaymentStatusLabel} · {mode}"
        : PaymentStatusLabel;

    public string DueStatusColor => InvoiceDueStatusHelper.GetColor(DueStatus);

    public string InvoiceDateDisplay => InvoiceDate.ToString("dd MMM yyyy");

    public string TotalAmountDisplay => TotalAmount.ToString("N2");

    /// <summary>
    /// Draft and voided invoices show a dash instead of a balance.
    /// </summary>
    public string BalanceDueDisplay =>
        IsDraft || IsVoided ? "—" : BalanceDue.ToString("N2");

    /// <summary>Due date for reports — draft/void use "—" (never show invoice date as due).</summary>
    public string DueDateDisplay =>
        IsDraft || IsVoided ? "—" : DueDate?.ToString("dd MMM yyyy") ?? "—";

    /// <summary>Overdue / outstanding column — confirmed, non-void only.</summary>
    public string ReportDueDisplay =>
        IsDraft || IsVoided ? "—" : DueStatusLabel ?? "—";

    /// <summary>
    /// A CustomerId is required, so an invoice without a linked customer cannot take payments.
    /// </summary>
    public bool CanRecordPayment =>
        !IsDraft && Status != DocumentStatus.Void && CustomerId is not null && BalanceDue > 0;
}
