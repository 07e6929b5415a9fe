using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities.Admin;

/// <summary>
/// An account (group) that owns one or more businesses (<see cref="Company.ClientId"/>). Its
/// sign-in safety applies to every business in it.
/// </summary>
public sealed class Client : BaseEntity
{
    private Client() { }

    public Client(string name, string? code, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Group name is required.", nameof(name));

        Name = name.Trim();
        Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public string Name { get; private set; } = string.Empty;
    public string? Code { get; private set; }

    /// <summary>Whether a new computer must give a code sent by email before it signs in.</summary>
    public bool TwoStep { get; private set; }

    /// <summary>Minutes idle before the screen locks; 0 never locks.</summary>
    public int IdleLockMinutes { get; private set; }

    /// <summary>The day a free trial runs out; null when the account is not on a trial.</summary>
    public DateTime? TrialEndsOn { get; private set; }

    /// <summary>A negative idle time is kept as 0 (never lock).</summary>
    public void SetSignInSafety(bool twoStep, int idleLockMinutes)
    {
        TwoStep = twoStep;
        IdleLockMinutes = Math.Max(0, idleLockMinutes);
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }
}
