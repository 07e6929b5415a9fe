/*
 * Holds a customer's identity, contact, tax, distribution and credit details for a company, along
 * with a running outstanding balance. Most setters follow a partial-update rule: a null argument
 * leaves the field as it is, a blank one clears it to null, and kept text is trimmed.
 * OutstandingBalance changes through AdjustBalance and SetOpeningBalance, and HasAvailableCredit
 * checks it against CreditLimit. Only SetAdvanceTaxSection marks the record Pending for sync, and
 * SetPrintName and SetParent stamp ModifiedBy but not ModifiedOn.
 */
namespace Lornelor.Domain.Entities;

public sealed class Customer : BaseEntity
{
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public bool IsActive { get; private set; } = true;

    private Customer() { }

    public Customer(Guid companyId, string code, string name, string deviceId, string createdBy)
    {
        // Code and name must both contain non-whitespace text; the code is stored trimmed and
        // uppercased, so " ab-01 " becomes "AB-01".
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Customer code is required.", nameof(code));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Customer name is required.", nameof(name));
        CompanyId = companyId;
        Code = code.Trim().ToUpperInvariant();
        Name = name.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    /// <summary>
    /// Optional alternate name printed on invoices instead of the registered Name.
    /// Null/blank means "print Name as-is".
    /// </summary>
    public string? PrintName { get; private set; }

    /// <summary>Optional parent for a sub-customer. Null = a top-level customer.</summary>
    public Guid? ParentCustomerId { get; private set; }
    public string? Phone { get; private set; }
    public string? Email { get; private set; }
    public string? Address { get; private set; }
    public string? NTNCNIC { get; private set; }
    public string? Province { get; private set; }
    public string? RegistrationType { get; private set; }
    public string? SalesTaxRegistrationNo { get; private set; }
    public string? Cnic { get; private set; }
    public string? City { get; private set; }
    /// <summary>
    /// Update keeps this at zero or above, and zero means no limit; with a limit of 50,000 and a
    /// balance of 45,000, HasAvailableCredit allows a further 5,000 but not 5,001.
    /// </summary>
    public decimal CreditLimit { get; private set; }
    /// <summary>Advance tax section code, or null for no section.</summary>
    public string? AdvanceTaxSection { get; private set; }
    /// <summary>Whether the customer is blocked.</summary>
    public bool IsBlocked { get; private set; }
    /// <summary>Sales route this customer is on (null = unassigned).</summary>
    public Guid? RouteId { get; private set; }
    /// <summary>Outlet type: e.g. Retail, Wholesale, Mart, Pharmacy.</summary>
    public string? ShopType { get; private set; }
    /// <summary>Agreed credit period in days.</summary>
    public int CreditDays { get; private set; }

    public void SetDistribution(Guid? routeId, string? shopType, int? creditDays, string modifiedBy)
    {
        // Each argument is applied only when supplied: Guid.Empty unassigns the route, a blank
        // shop type clears it, and a negative credit period is stored as 0.
        if (routeId.HasValue) RouteId = routeId == Guid.Empty ? null : routeId;
        if (shopType != null) ShopType = string.IsNullOrWhiteSpace(shopType) ? null : shopType.Trim();
        if (creditDays.HasValue) CreditDays = Math.Max(0, creditDays.Value);
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }

    public void SetBlocked(bool blocked, string modifiedBy)
    {
        IsBlocked = blocked;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }

    public void SetPrintName(string? printName, string modifiedBy)
    {
        // Null leaves PrintName unchanged; blank text, or text equal to Name after trimming,
        // stores null so NameOnInvoice falls back to Name, e.g. Name "North Store" with " North
        // Store " stores null.
        if (printName == null) return;
        PrintName = string.IsNullOrWhiteSpace(printName) || printName.Trim() == Name ? null : printName.Trim();
        ModifiedBy = modifiedBy;
    }

    public void SetParent(Guid? parentId, string modifiedBy)
    {
        // Null leaves the parent as it is, and Guid.Empty detaches the customer to top level; the
        // customer's own Id throws instead of being stored.
        if (!parentId.HasValue) return;
        if (parentId == Id) throw new ArgumentException("A customer can't be its own sub-customer.", nameof(parentId));
        ParentCustomerId = parentId == Guid.Empty ? null : parentId;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// The name printed on invoices: <see cref="PrintName"/> when set, else the registered Name.
    /// </summary>
    public string NameOnInvoice => !string.IsNullOrWhiteSpace(PrintName) ? PrintName! : Name;
    public void SetAdvanceTaxSection(string? section, string modifiedBy)
    {
        // An unchanged section returns early, so timestamps and sync status stay as they are; a
        // new value is stored exactly as given, without trimming or blank-to-null handling.
        if (AdvanceTaxSection == section) return;
        AdvanceTaxSection = section;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; SyncStatus = Enums.SyncStatus.Pending;
    }
    /// <summary>
    /// AdjustBalance adds to this with no floor, so it can go below zero, while SetOpeningBalance
    /// replaces it outright.
    /// </summary>
    public decimal OutstandingBalance { get; private set; }

    public void Update(string? code, string? name, string? phone, string? email,
                       string? address, string? ntnCnic, string? province, string? registrationType,
                       decimal? creditLimit, bool? isActive, string modifiedBy)
    {
        // When supplied, code and name follow the constructor's rules, but whitespace-only text
        // throws instead of clearing the field.
        if (code is not null)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Customer code cannot be empty.", nameof(code));
            Code = code.Trim().ToUpperInvariant();
        }

        if (name is not null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Customer name cannot be empty.", nameof(name));
            Name = name.Trim();
        }

        if (phone is not null) Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        if (email is not null) Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();
        if (address is not null) Address = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        if (ntnCnic is not null) NTNCNIC = string.IsNullOrWhiteSpace(ntnCnic) ? null : ntnCnic.Trim();
        if (province is not null) Province = string.IsNullOrWhiteSpace(province) ? null : province.Trim();
        if (registrationType is not null) RegistrationType = string.IsNullOrWhiteSpace(registrationType) ? null : registrationType.Trim();
        // A negative limit is raised to 0, which HasAvailableCredit treats as no limit.
        if (creditLimit is not null) CreditLimit = Math.Max(0, creditLimit.Value);
        if (isActive is not null) IsActive = isActive.Value;

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
    // ── Tax identity ────────────────────────────
    // Kept outside Update(); a null argument leaves the field unchanged.
    public void UpdateTaxIdentity(string? salesTaxRegistrationNo, string? cnic, string? city, string modifiedBy)
    {
        // This uses the same rule as Update: null skips the field and blank clears it to null.
        if (salesTaxRegistrationNo is not null) SalesTaxRegistrationNo = string.IsNullOrWhiteSpace(salesTaxRegistrationNo) ? null : salesTaxRegistrationNo.Trim();
        if (cnic is not null) Cnic = string.IsNullOrWhiteSpace(cnic) ? null : cnic.Trim();
        if (city is not null) City = string.IsNullOrWhiteSpace(city) ? null : city.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void AdjustBalance(decimal amount, string modifiedBy)
    {
        // The amount is added as given, so 1,000 with -250 gives 750; there is no floor or
        // credit-limit check here.
        OutstandingBalance += amount;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// True if this customer's outstanding balance, after adding
    /// <paramref name="additionalAmount"/>, would still be within
    /// <see cref="CreditLimit"/>. With no limit set (0), this is always true.
    /// </summary>
    public bool HasAvailableCredit(decimal additionalAmount)
        => CreditLimit <= 0m || OutstandingBalance + additionalAmount <= CreditLimit;

    public void SetOpeningBalance(decimal openingBalance, string modifiedBy)
    {
        // This replaces the balance instead of adding to it, and a negative opening balance such
        // as -300 is stored as 0.
        OutstandingBalance = Math.Max(0m, openingBalance);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
