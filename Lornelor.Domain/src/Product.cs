/*
 * Holds a company's catalogue item. The constructor requires a code and a name, and separate
 * setter methods then write each group of optional attributes: prices, stock thresholds, FBR and
 * SRO classification, tracking flags, variant links and extras. Every mutator stamps ModifiedOn
 * with the current UTC time and ModifiedBy with the caller, whether or not a value actually
 * changed. Text inputs are trimmed, and blank text is stored as null; prices and quantities are
 * floored at zero with Math.Max. The Update methods treat a null argument as "leave unchanged",
 * while the Set methods overwrite every field they take, so callers must pass back any current
 * values they want to keep.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class Product : BaseEntity
{
    /// <summary>
    /// Code is always stored trimmed and in upper case, e.g. " ab-01 " becomes "AB-01", so any
    /// lookup by code must normalise its input the same way.
    /// </summary>
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Parameterless constructor kept private so code outside the class must go through the
    /// validating constructor.
    /// </summary>
    private Product() { }

    /// <summary>
    /// A null or blank code or name throws before any field is assigned. The deviceId and createdBy
    /// values are stored as given, ModifiedBy starts equal to createdBy, and IsActive starts true
    /// from its initializer.
    /// </summary>
    public Product(Guid companyId, string code, string name, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Product code is required.", nameof(code));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Product name is required.", nameof(name));
        CompanyId = companyId;
        Code = code.Trim().ToUpperInvariant();
        Name = name.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string? Barcode { get; private set; }
    public string? Description { get; private set; }
    public Guid? CategoryId { get; private set; }
    public Guid? BrandId { get; private set; }
    public Guid? UnitId { get; private set; }
    public decimal CostPrice { get; private set; }
    public decimal SalePrice { get; private set; }
    public string? ImagePath { get; private set; }
    public decimal MinStock { get; private set; }
    public decimal ReorderLevel { get; private set; }
    public string? HsCode { get; private set; }
    public string? TaxRate { get; private set; }
    public string? UnitOfMeasure { get; private set; }
    public string? SaleType { get; private set; }
    public string? SroScheduleNo { get; private set; }
    public string? SroItemSerialNo { get; private set; }
    public decimal RetailPrice { get; private set; }
    public bool IsService { get; private set; }
    public string? SecondUnit { get; private set; }
    public decimal SecondUnitFactor { get; private set; }
    public string? ItemGroup { get; private set; }
    public decimal FedPerUnit { get; private set; }
    public string? FedDescription { get; private set; }

    public void SetFed(decimal perUnit, string? description, string modifiedBy)
    {
        // A negative per-unit amount is stored as zero, e.g. -5 becomes 0; a blank description is
        // stored as null.
        FedPerUnit = Math.Max(0, perUnit);
        FedDescription = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public bool TracksBatches { get; private set; }
    public bool TracksSerials { get; private set; }
    public bool IsBlocked { get; private set; }

    public void SetBlocked(bool blocked, string modifiedBy)
    {
        // Touches only the blocked flag; IsActive is a separate flag and is changed only through
        // UpdateDetails.
        IsBlocked = blocked;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public bool AwaitingApproval { get; private set; }

    public void SetAwaitingApproval(bool waiting, string modifiedBy)
    {
        AwaitingApproval = waiting;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public string? Alias { get; private set; }
    public string? PrintName { get; private set; }
    public Guid? DefaultSupplierId { get; private set; }
    public string? SalesAccountCode { get; private set; }
    public string? PurchaseAccountCode { get; private set; }

    public void SetExtras(string? alias, string? printName, Guid? defaultSupplierId,
        string? salesAccountCode, string? purchaseAccountCode, string modifiedBy)
    {
        // All five fields are overwritten on every call, so passing null or blank for any of them
        // clears it.
        Alias = Clean(alias);
        PrintName = Clean(printName);
        DefaultSupplierId = defaultSupplierId;
        SalesAccountCode = Clean(salesAccountCode);
        PurchaseAccountCode = Clean(purchaseAccountCode);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;

        // Whitespace-only input becomes null; anything else is trimmed.
        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    public Guid? ParentProductId { get; private set; }
    public string? VariantSize { get; private set; }
    public string? VariantColour { get; private set; }

    public void SetVariant(Guid parentProductId, string? size, string? colour, string modifiedBy)
    {
        // The parameter is a non-nullable Guid, so this method can set or replace the parent link
        // but cannot remove it.
        ParentProductId = parentProductId;
        VariantSize = string.IsNullOrWhiteSpace(size) ? null : size.Trim();
        VariantColour = string.IsNullOrWhiteSpace(colour) ? null : colour.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public decimal MinSalePrice { get; private set; }

    public void SetMinSalePrice(decimal price, string modifiedBy)
    {
        // A negative price is floored to zero, e.g. -10 becomes 0.
        MinSalePrice = Math.Max(0, price);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetTracking(bool batches, bool serials, string modifiedBy)
    {
        // The two flags are independent; both can be true or both false.
        TracksBatches = batches;
        TracksSerials = serials;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetItemDetails(bool isService, string? secondUnit, decimal secondUnitFactor,
        string modifiedBy, string? itemGroup = null)
    {
        IsService = isService;
        // Every field here is written on each call. Because itemGroup defaults to null, omitting
        // it clears any existing ItemGroup.
        SecondUnit = string.IsNullOrWhiteSpace(secondUnit) ? null : secondUnit.Trim();
        // A negative conversion factor is stored as 0.
        SecondUnitFactor = Math.Max(0, secondUnitFactor);
        ItemGroup = string.IsNullOrWhiteSpace(itemGroup) ? null : itemGroup.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Fill only those provided (null = unchanged; an empty id clears the link).</summary>
    public void UpdateDetails(string? code, string? barcode, string? name, string? description,
        Guid? categoryId, Guid? brandId, Guid? unitId, decimal? costPrice, decimal? salePrice,
        decimal? minStock, decimal? reorderLevel, bool? isActive, string modifiedBy)
    {
        // Fields are checked and written in order. A blank name therefore throws after Code and
        // Barcode have already been written, and in that case the audit fields are not stamped.
        if (code != null)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Product code cannot be empty.", nameof(code));
            Code = code.Trim().ToUpperInvariant();
        }
        // Null leaves the barcode unchanged, while an empty or whitespace string clears it to
        // null.
        if (barcode != null) Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        if (name != null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Product name cannot be empty.", nameof(name));
            Name = name.Trim();
        }
        if (description != null) Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        // Guid.Empty is the signal to unlink, e.g. passing Guid.Empty sets CategoryId to null,
        // while passing null leaves it as it is.
        if (categoryId.HasValue) CategoryId = categoryId.Value == Guid.Empty ? null : categoryId;
        if (brandId.HasValue) BrandId = brandId.Value == Guid.Empty ? null : brandId;
        if (unitId.HasValue) UnitId = unitId.Value == Guid.Empty ? null : unitId;
        // Each supplied amount is clamped at zero, e.g. a costPrice of -3 is stored as 0.
        if (costPrice.HasValue) CostPrice = Math.Max(0, costPrice.Value);
        if (salePrice.HasValue) SalePrice = Math.Max(0, salePrice.Value);
        if (minStock.HasValue) MinStock = Math.Max(0, minStock.Value);
        if (reorderLevel.HasValue) ReorderLevel = Math.Max(0, reorderLevel.Value);

        if (isActive.HasValue) IsActive = isActive.Value;
        // ModifiedOn and ModifiedBy are stamped even when every optional argument was null.
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Update only the real-time FBR sale price.</summary>
    public void UpdateRetailPrice(decimal? retailPrice, string modifiedBy)
    {
        // A null price returns before the audit fields are touched. UpdateSroDetails and
        // UpdateFbrDetails, by contrast, stamp them even when nothing changed.
        if (!retailPrice.HasValue) return;
        RetailPrice = Math.Max(0, retailPrice.Value);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Item details — fill only those provided (null = unchanged).</summary>
    public void UpdateSroDetails(string? sroScheduleNo, string? sroItemSerialNo, string modifiedBy)
    {
        // Null keeps the current value, while an empty string clears it to null.
        if (sroScheduleNo != null) SroScheduleNo = string.IsNullOrWhiteSpace(sroScheduleNo) ? null : sroScheduleNo.Trim();
        if (sroItemSerialNo != null) SroItemSerialNo = string.IsNullOrWhiteSpace(sroItemSerialNo) ? null : sroItemSerialNo.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>FBR e-invoicing classification — fill only those provided (null = unchanged).</summary>
    public void UpdateFbrDetails(string? hsCode, string? taxRate, string? unitOfMeasure, string? saleType, string modifiedBy)
    {
        if (hsCode != null) HsCode = string.IsNullOrWhiteSpace(hsCode) ? null : hsCode.Trim();
        // The tax rate is kept as trimmed text, not parsed into a number.
        if (taxRate != null) TaxRate = string.IsNullOrWhiteSpace(taxRate) ? null : taxRate.Trim();
        if (unitOfMeasure != null) UnitOfMeasure = string.IsNullOrWhiteSpace(unitOfMeasure) ? null : unitOfMeasure.Trim();
        if (saleType != null) SaleType = string.IsNullOrWhiteSpace(saleType) ? null : saleType.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Save or clear the product picture (a stored file path / URL).</summary>
    public void UpdateImage(string? imagePath, string modifiedBy)
    {
        // The path is stored exactly as given, without trimming, and null clears it.
        ImagePath = imagePath;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
