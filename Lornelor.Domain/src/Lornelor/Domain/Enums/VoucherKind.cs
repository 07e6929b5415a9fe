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
    // Other names the voucher code gives the same kinds.
    ExpenseClaim = Expense,
    CashReceipt = Receipt,
    CashPayment = Payment,
    PaymentReceipt = Receipt,
    BankTransfer = Transfer,
    ContraTransfer = Expense + 6,
    Contra,
    TransferVoucher,
    BankNote,
    CashNote,
    BankChargesRecord,
    StaffClaim = Expense,
    SalaryPosting = Expense + 12,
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
