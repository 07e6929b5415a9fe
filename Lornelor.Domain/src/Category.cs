/*
 * Category is a company-scoped master record with a name, an optional description and an active
 * flag. The constructor requires and trims the name. Update changes only the fields whose
 * arguments are non-null.
 */
namespace Lornelor.Domain.Entities;

public sealed class Category : BaseEntity
{
    private Category() { }

    public Category(Guid companyId, string name, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Category name is required.", nameof(name));

        CompanyId = companyId;
        Name = name.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsActive { get; private set; } = true;

    public void Update(string? name, string? description, bool? isActive, string modifiedBy)
    {
        if (name != null)
        {
            // A non-null blank name throws, while null keeps the current name.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Category name cannot be empty.", nameof(name));
            Name = name.Trim();
        }

        if (description != null)
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        if (isActive.HasValue)
            IsActive = isActive.Value;

        // Audit fields are stamped on every call, even when no field changed.
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
