namespace Lornelor.Domain.Entities;

/// <summary>
/// A place stock is kept. A company keeps one default warehouse; new warehouses start active and
/// not the default until Update says otherwise.
/// </summary>
public sealed class Warehouse : BaseEntity
{
    private Warehouse() { }

    public Warehouse(Guid companyId, string name, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Warehouse name is required.", nameof(name));

        CompanyId = companyId;
        Name = name.Trim();
        IsActive = true;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string Code { get; private set; } = string.Empty;
    public string Address { get; private set; } = string.Empty;
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>
    /// A null argument leaves that field unchanged; an empty code or address clears it. A blank
    /// name throws. ModifiedOn is stamped even when nothing changed.
    /// </summary>
    public void Update(string? name, string? code, string? address, bool? isDefault, bool? isActive,
        string modifiedBy)
    {
        if (name != null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Warehouse name cannot be empty.", nameof(name));
            Name = name.Trim();
        }

        if (code != null) Code = code.Trim();
        if (address != null) Address = address.Trim();
        if (isDefault.HasValue) IsDefault = isDefault.Value;
        if (isActive.HasValue) IsActive = isActive.Value;

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
