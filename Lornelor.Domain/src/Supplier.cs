using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

public sealed class Supplier : BaseEntity
{
    /// <summary>WithholdingSection sentinel: this supplier is deliberately not withheld ("no
    /// section") — different from null, which means it was never classified.</summary>
    public const string NoDeduction = "NONE";

    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public bool IsActive { get; private set; } = true;
    private Supplier() { }
    public Supplier(Guid companyId, string code, string name, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Supplier code is required.", nameof(code));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Supplier name is required.", nameof(name));
        CompanyId = companyId;
        // Codes are held trimmed and upper-case, so "ab01" and "AB01" end up identical.
        Code = code.Trim().ToUpperInvariant();
        Name = name.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }
    public Guid CompanyId { get; private set; }
    /// <summary>"Print name on Invoice" — what this supplier is printed as on a payment voucher.
    /// Free text; when it matches the supplier's own name it's treated as unset (nothing to
    /// print), so an operator never sees a duplicate pre-filled into the field.</summary>
    public string? PrintName { get; private set; }
    public void SetPrintName(string? printName, string modifiedBy)
    {
        // Null leaves the print name unchanged; use whitespace to clear it.
        if (printName == null) return;
        // Compared after trimming and case-sensitively, so with Name "Acme Traders", " Acme
        // Traders " clears it but "ACME TRADERS" is stored.
        PrintName = string.IsNullOrWhiteSpace(printName) || printName.Trim() == Name ? null : printName.Trim();
        ModifiedBy = modifiedBy;
    }

    /// <summary>"Name on the Invoice": printed on Debit Notes and the Purchase Invoice preview.
    /// Unset keeps working exactly as it always has — the supplier's own <see cref="Name"/>.</summary>
    public string NameOnInvoice => string.IsNullOrWhiteSpace(PrintName) ? Name : PrintName!;
    public string? Phone { get; private set; }
    public string? Email { get; private set; }
    public string? Address { get; private set; }
    public string? NTNCNIC { get; private set; }
    public string? Province { get; private set; }
    public string? RegistrationType { get; private set; }
    public string? SalesTaxRegistrationNo { get; private set; }
    public string? Cnic { get; private set; }
    /// <summary>"City (if Not Filer)" — the supplier's city, shown on the invoice.</summary>
    public string? City { get; private set; }
    public decimal CreditLimit { get; private set; }

    /// <summary>Voucher Entry's "Supp Block" flag. While set, the supplier dropdown will not let
    /// you pick this one.</summary>
    public bool IsBlocked { get; private set; }
    public void SetBlocked(bool blocked, string modifiedBy)
    {
        IsBlocked = blocked;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public decimal OutstandingBalance { get; private set; }
    public void Update(string? code, string? name, string? phone, string? email, string? address, decimal? creditLimit, bool? isActive, string modifiedBy)
    {
        // For each argument, null skips the field. A blank code or name throws, while a blank
        // phone, email or address clears it. Email is lower-cased.
        if (code != null) { if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Supplier code cannot be empty.", nameof(code)); Code = code.Trim().ToUpperInvariant(); }
        if (name != null) { if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Supplier name cannot be empty.", nameof(name)); Name = name.Trim(); }
        if (phone != null) Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        if (email != null) Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();
        if (address != null) Address = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        // A negative limit is stored as 0.
        if (creditLimit.HasValue) CreditLimit = Math.Max(0, creditLimit.Value);
        if (isActive.HasValue) IsActive = isActive.Value;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }

    #region Tax identity (captured once, carried onto each invoice)
    /// <summary>
    /// The supplier's own NTN/CNIC/registration details (capture once, then carry onto each
    /// invoice), shown on the invoice preview/PDF.
    /// Every field <c>null</c> leaves it unchanged; an empty string clears it.
    /// </summary>
    public void UpdateTaxIdentity(string? ntnCnic, string? province, string? registrationType, string? salesTaxRegistrationNo, string? cnic, string? city, string modifiedBy)
    {
        if (ntnCnic != null) NTNCNIC = string.IsNullOrWhiteSpace(ntnCnic) ? null : ntnCnic.Trim();
        if (province != null) Province = string.IsNullOrWhiteSpace(province) ? null : province.Trim();
        if (registrationType != null) RegistrationType = string.IsNullOrWhiteSpace(registrationType) ? null : registrationType.Trim();
        if (salesTaxRegistrationNo != null) SalesTaxRegistrationNo = string.IsNullOrWhiteSpace(salesTaxRegistrationNo) ? null : salesTaxRegistrationNo.Trim();
        if (cnic != null) Cnic = string.IsNullOrWhiteSpace(cnic) ? null : cnic.Trim();
        if (city != null) City = string.IsNullOrWhiteSpace(city) ? null : city.Trim();
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }
    #endregion

    #region Advance tax (section 236H/G) — per-supplier override of the global %
    /// <summary>
    /// Sales Tax Management → Section 236H/G edit (the "Advance tax(S:236H/G)" column):
    /// null leaves this supplier on the global percentage;
    /// <see cref="NoDeduction"/> exempts it from advance tax entirely; any other value is a
    /// custom setting stored as-is.
    /// </summary>
    public string? WithholdingSection { get; private set; }

    /// <summary>Remarks captured alongside the section — only kept when
    /// <see cref="WithholdingSection"/> is <see cref="NoDeduction"/>.</summary>
    public string? WithholdingExemption { get; private set; }
    public void SetPaymentTax(string? section, string? exemption, string modifiedBy)
    {
        // Matching NoDeduction is case-sensitive after trimming, so " NONE " exempts the supplier
        // but "none" is stored as a custom value.
        WithholdingSection = string.IsNullOrWhiteSpace(section) ? null : section.Trim();
        // Reads the section set on the line above, so the order matters. Any section other than
        // NoDeduction drops the remarks.
        WithholdingExemption = WithholdingSection == NoDeduction && !string.IsNullOrWhiteSpace(exemption) ? exemption.Trim() : null;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }
    #endregion

    /// <summary>
    /// The amount is signed and added as it is, with no floor, so the balance can go negative.
    /// </summary>
    public void AdjustBalance(decimal amount, string modifiedBy) { OutstandingBalance += amount; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

}
