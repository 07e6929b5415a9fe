using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A group of items — FOOD, BEVERAGE, RAW MATERIAL, PACKING, and, for a
/// business that sells work rather than goods, SERVICES. A group declares its
/// nature: a service draws on nothing and stocks nothing.
/// </summary>
public sealed class ItemGroup : BaseEntity
{
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// An item of this group is work done, not goods kept.
    /// </summary>
    public bool IsService { get; private set; }

    public string? Description { get; private set; }
    public bool IsActive { get; private set; } = true;

    private ItemGroup() { }

    /// <summary>
    /// A new group is always active; only Update can deactivate it.
    /// </summary>
    public ItemGroup(Guid companyId, string name, bool isService, string? description, string deviceId, string createdBy)
    {
        // A name is required both here and in Update, and is stored trimmed.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Item group name is required.", nameof(name));
        CompanyId = companyId;
        Name = name.Trim();
        IsService = isService;
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }

    /// <summary>
    /// Every field is replaced, so a blank description clears the stored one.
    /// </summary>
    public void Update(string name, bool isService, string? description, bool isActive, string modifiedBy)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Item group name cannot be empty.", nameof(name));

        Name = name.Trim();
        IsService = isService;
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        IsActive = isActive;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
