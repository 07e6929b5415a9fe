namespace Lornelor.Domain.Entities.Admin;

/// <summary>
/// A licence key an account holds. A key with no expiry is open-ended.
/// </summary>
public sealed class ClientLicense : BaseEntity
{
    private ClientLicense() { }

    public ClientLicense(Guid clientId, string key, DateTime? expiresOn, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Licence key is required.", nameof(key));

        ClientId = clientId;
        Key = key.Trim().ToUpperInvariant();
        ExpiresOn = expiresOn?.Date;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid ClientId { get; private set; }
    public string Key { get; private set; } = string.Empty;

    /// <summary>The last day the key works; null when it does not run out.</summary>
    public DateTime? ExpiresOn { get; private set; }

    /// <summary>Whether the key is in force on <paramref name="date"/>: not deleted, and not past its expiry.</summary>
    public bool Works(DateTime date) => !IsDeleted && (ExpiresOn is null || date.Date <= ExpiresOn.Value.Date);
}
