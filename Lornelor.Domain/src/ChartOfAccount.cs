/*
 * Models a company's ledger account: code, name and AccountType, plus an optional parent and group
 * flag that place it in a tree. It also holds contact and tax master details and a running
 * CurrentBalance that only ApplyBalance moves. Mutators stamp ModifiedOn and ModifiedBy, except
 * SetPlacement when nothing changes. Update refuses to deactivate a system account until
 * MakeCompanyOwn clears IsSystemAccount.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class ChartOfAccount : BaseEntity
{
    private ChartOfAccount() { }

    public ChartOfAccount(
        Guid companyId,
        string code,
        string name,
        AccountType accountType,
        bool isSystemAccount,
        string deviceId,
        string createdBy)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Account code is required.", nameof(code));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Account name is required.", nameof(name));

        CompanyId = companyId;
        Code = code.Trim();
        Name = name.Trim();
        AccountType = accountType;
        IsSystemAccount = isSystemAccount;
        // New accounts start active, and CurrentBalance starts at the decimal default of zero.
        IsActive = true;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public AccountType AccountType { get; private set; }
    public Guid? ParentAccountId { get; private set; }
    public bool IsSystemAccount { get; private set; }
    public bool IsActive { get; private set; }
    public decimal CurrentBalance { get; private set; }
    public bool IsGroup { get; private set; }
    public string? Alias { get; private set; }
    public string? PrintName { get; private set; }
    public string? Address { get; private set; }
    public string? City { get; private set; }
    public string? Country { get; private set; }
    public string? Phone { get; private set; }
    public string? Mobile { get; private set; }
    public string? Email { get; private set; }
    public string? ContactPerson { get; private set; }
    public string? Ntn { get; private set; }
    public string? Strn { get; private set; }
    public bool AwaitingApproval { get; private set; }
    /// <summary>
    /// Sets the flag directly with no other state check, stamping the audit fields on each call.
    /// </summary>
    public void SetAwaitingApproval(bool waiting, string modifiedBy)
    { AwaitingApproval = waiting; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

    public void SetMasterDetails(string? alias, string? printName,
        string? address, string? city, string? country,
        string? phone, string? mobile, string? email, string? contactPerson,
        string? ntn, string? strn, string modifiedBy)
    {
        // Blank input clears a field to null instead of keeping the old value. Every call
        // therefore replaces all eleven details, so a caller changing one must pass the rest back.
        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        Alias = Clean(alias); PrintName = Clean(printName);
        Address = Clean(address); City = Clean(city); Country = Clean(country);
        Phone = Clean(phone); Mobile = Clean(mobile); Email = Clean(email);
        ContactPerson = Clean(contactPerson);
        Ntn = Clean(ntn); Strn = Clean(strn);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Take ownership of an inherited system account the company has edited — from here on it
    /// is plain business data and its guard rails (no delete, no nature change) are lifted.
    /// It keeps its system code, so a later template re-adds can still match it by code.
    /// </summary>
    public void MakeCompanyOwn(string modifiedBy)
    {
        // Only the flag changes; code, name and type stay. From this call on, Update's
        // deactivation guard no longer applies.
        IsSystemAccount = false;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetPlacement(Guid? parentAccountId, bool isGroup, string modifiedBy)
    {
        // Returns before stamping the audit fields when the parent and group flag are both
        // unchanged, so re-saving the same placement is not recorded as a modification.
        if (ParentAccountId == parentAccountId && IsGroup == isGroup) return;
        ParentAccountId = parentAccountId;
        IsGroup = isGroup;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void Renumber(string code, string name, AccountType accountType, string modifiedBy)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Account code is required.", nameof(code));
        Code = code.Trim();
        // Code is required, but a blank name keeps the current one. For example, Renumber("1010",
        // "", AccountType.Asset, u) changes only the code and type.
        Name = string.IsNullOrWhiteSpace(name) ? Name : name.Trim();
        AccountType = accountType;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void Update(string? name, bool? isActive, string modifiedBy)
    {
        // Only deactivation is blocked for system accounts; renaming or passing true still goes
        // through. The check runs before any field is touched, so a rejected call leaves the name
        // unchanged.
        if (IsSystemAccount && isActive == false)
            throw new InvalidOperationException("System accounts cannot be deactivated.");

        if (name != null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Account name cannot be empty.", nameof(name));
            Name = name.Trim();
        }

        if (isActive.HasValue)
            IsActive = isActive.Value;

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Applies a journal debit/credit to this account's running balance,
    /// using the account type's normal balance convention: assets, expenses,
    /// cost accounts and contra-liability / contra-income accounts grow on a
    /// debit and shrink on a credit; every other type does the opposite.
    /// </summary>
    public void ApplyBalance(decimal debit, decimal credit, string modifiedBy)
    {
        // Example: an Asset at 100 receiving debit 30 and credit 10 moves to 120, while a
        // Liability given the same pair moves to 80.
        var delta = AccountType switch
        {
            AccountType.Asset or AccountType.Expense
                or AccountType.CostOfGoodsSold or AccountType.OtherExpense
                or AccountType.ContraLiability or AccountType.ContraIncome => debit - credit,
            _ => credit - debit
        };
        // Adds to the running total, so applying the same posting twice doubles its effect.
        CurrentBalance += delta;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
