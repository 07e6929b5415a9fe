/*
 * Holds one keyed setting value, grouped by category, for a single company. The constructor
 * refuses an empty company id. UpdateValue replaces the value, stamps the modifier and the UTC
 * time, and sets SyncStatus back to Pending.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class AppSetting : BaseEntity
{
    public string Key { get; private set; } = string.Empty;
    public string Value { get; private set; } = string.Empty;
    public string Category { get; private set; } = string.Empty;
    public Guid CompanyId { get; private set; }

    public string? Description { get; private set; }

    private AppSetting() { }

    public AppSetting(
        Guid companyId,
        string key,
        string value,
        string category,
        string deviceId,
        string createdBy)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("CompanyId is required for AppSetting.", nameof(companyId));

        CompanyId = companyId;
        Key = key;
        Value = value;
        Category = category;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        // ModifiedBy starts equal to CreatedBy, so a new setting already names a modifier.
        ModifiedBy = createdBy;
    }

    public void UpdateValue(string value, string modifiedBy)
    {
        Value = value;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = SyncStatus.Pending;
    }
}
