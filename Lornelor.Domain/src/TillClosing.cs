/*
 * Stores one end-of-day till count for a company and business date. The constructor only opens the
 * record; Close fills every figure at once from caller-supplied totals and the counted cash,
 * derives the expected cash and the over or short difference, and stamps who closed it and when.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

/// <summary>
/// The End-of-Day close — a cashier/supervisor counts the till, the system works out what
/// cash should be in it from the opening float and today's cash takings and refunds, and the
/// difference (±) is recorded.
/// </summary>
public sealed class TillClosing : BaseEntity
{
    public string ClosedBy { get; private set; } = string.Empty;
    private TillClosing() { }
    public TillClosing(Guid companyId, DateTime businessDate, string deviceId, string createdBy)
    { CompanyId = companyId; BusinessDate = businessDate.Date; DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy; }
    public Guid CompanyId { get; private set; }
    public DateTime BusinessDate { get; private set; }
    public int Receipts { get; private set; }
    public decimal Sales { get; private set; }
    public decimal CashSales { get; private set; }
    public decimal CardSales { get; private set; }
    public decimal WalletSales { get; private set; }
    public decimal CashRefunds { get; private set; }
    public decimal OpeningFloat { get; private set; }
    public decimal ExpectedCash { get; private set; }
    public decimal CountedCash { get; private set; }
    public decimal Difference { get; private set; }
    public string? Note { get; private set; }
    public DateTime ClosedAtUtc { get; private set; }
    public void Close(int receipts, decimal sales, decimal cashSales, decimal cardSales, decimal walletSales, decimal cashRefunds, decimal openingFloat, decimal countedCash, string? note, string closedBy, DateTime nowUtc)
    {
        Receipts = receipts; Sales = sales; CashSales = cashSales; CardSales = cardSales; WalletSales = walletSales; CashRefunds = cashRefunds;
        // Only cash movements enter ExpectedCash; card and wallet sales do not. Float 5000, cash
        // sales 20000 and refunds 1500 give 23500 expected; counted 23300 then gives a Difference
        // of -200, a shortage. A negative float or count is stored as zero.
        OpeningFloat = Math.Max(0, openingFloat); ExpectedCash = OpeningFloat + cashSales - cashRefunds; CountedCash = Math.Max(0, countedCash);
        Difference = CountedCash - ExpectedCash;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        ClosedBy = closedBy; ClosedAtUtc = nowUtc;
        // The audit stamp uses the caller's nowUtc, so ModifiedOn matches ClosedAtUtc.
        ModifiedOn = nowUtc; ModifiedBy = closedBy;
    }
}
