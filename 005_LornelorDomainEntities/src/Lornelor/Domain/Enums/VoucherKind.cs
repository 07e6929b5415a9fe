namespace Lornelor.Domain.Enums;

/// <summary>
/// The kind of a voucher.
/// </summary>
public enum VoucherKind
{
    Receipt = 0,
    Payment,
    Journal,
    Transfer,
    CreditNote,
    DebitNote,
    Expense,
    ExpenseClaim,
    CashReceipt,
    CashPayment,
    PaymentReceipt,
    BankTransfer,
    ContraTransfer,
    Contra,
    TransferVoucher,
    BankNote,
    CashNote,
    BankChargesRecord,
    StaffClaim,
    SalaryPosting,
    Payroll,
    Compensation,
    InterCompanyRecharge,
    InterCompanyAdjustment,
    InterCompanyReversal,
    Encaissement,
    Decaissement,
    TransfertCaisse,
    OperationDiverse
}
