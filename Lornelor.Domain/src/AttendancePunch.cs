namespace Lornelor.Domain.Entities;

/// <summary>
/// One time a fingerprint was read. Never edited and never deleted — the shift, the lateness
/// and the days a person worked are all worked out from these, so the record stays the only
/// thing used for pay.
/// </summary>
public sealed class AttendancePunch : BaseEntity
{
    public Guid CompanyId { get; private set; }

    /// <summary>The number the machine knows the person by.</summary>
    public string MachineUserId { get; private set; } = string.Empty;

    /// <summary>When the finger was read.</summary>
    public DateTime PunchTime { get; private set; }

    public string? Source { get; private set; }

    private AttendancePunch()
    {
    }

    public AttendancePunch(Guid companyId, string machineUserId, DateTime punchTime, string? source, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(machineUserId))
            throw new ArgumentException("The number on the machine is required.", nameof(machineUserId));

        CompanyId = companyId;
        MachineUserId = machineUserId.Trim();
        // Cuts off fractions of a second without rounding, and the Kind becomes Unspecified. For
        // example, 08:59:59.900 is stored as 08:59:59, so two reads within the same second get
        // equal times.
        PunchTime = new DateTime(punchTime.Year, punchTime.Month, punchTime.Day, punchTime.Hour, punchTime.Minute, punchTime.Second);
        Source = string.IsNullOrWhiteSpace(source) ? null : source.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }
}
