/*
 * Stores a company's budgeted amount for one account code and year. The constructor trims both
 * code and name. Relabel swaps only the code. SetAmount replaces the amount and updates the name
 * only when a non-blank one is supplied.
 */
namespace Lornelor.Domain.Entities;

/// <summary>
/// One yearly-budget figure: a chart-of-accounts account's budgeted amount for
/// a fiscal year.
/// </summary>
public sealed class BudgetEntry : BaseEntity
{
    private BudgetEntry() { }

    public BudgetEntry(
        Guid companyId,
        int year,
        string accountCode,
        string accountName,
        decimal amount,
        string deviceId,
        string createdBy)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
            throw new ArgumentException("Account code is required.", nameof(accountCode));

        CompanyId = companyId;
        Year = year;
        AccountCode = accountCode.Trim();
        // A null name becomes an empty string, so AccountName is never null.
        AccountName = (accountName ?? string.Empty).Trim();
        Amount = amount;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public int Year { get; private set; }
    public string AccountCode { get; private set; } = string.Empty;
    public string AccountName { get; private set; } = string.Empty;
    public decimal Amount { get; private set; }

    /// <summary>
    /// Unlike the constructor, the new code is stored exactly as passed, with no trimming or blank
    /// check.
    /// </summary>
    public void Relabel(string accountCode, string modifiedBy)
    {
        AccountCode = accountCode;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetAmount(decimal amount, string accountName, string modifiedBy)
    {
        Amount = amount;
        // A blank name keeps the previous one. For example, SetAmount(500m, "", user) changes only
        // the amount and the audit fields.
        if (!string.IsNullOrWhiteSpace(accountName))
            AccountName = accountName.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
