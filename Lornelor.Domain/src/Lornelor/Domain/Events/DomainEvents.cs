/*
 * Defines immutable domain event records for company setup, logins, failed logins, permission
 * changes and financial-year closing, each implementing IDomainEvent. Each record has a full
 * positional constructor and a shorter one that creates a new EventId and stamps OccurredOn with
 * the current UTC time, so callers pass only business data.
 */
using Lornelor.Domain.Common;

namespace Lornelor.Domain.Events;

// ── Tenant / Company ──────────────────────────────────────────────────────────

public sealed record CompanySetupCompletedEvent(
    Guid EventId,
    DateTime OccurredOn,
    Guid CompanyId,
    string CompanyName) : IDomainEvent
{
    /// <summary>
    /// Two events built through this overload with the same arguments differ in EventId and usually
    /// OccurredOn, so record equality treats them as distinct; the positional constructor restores
    /// a known id and time.
    /// </summary>
    public CompanySetupCompletedEvent(Guid companyId, string companyName)
        : this(Guid.NewGuid(), DateTime.UtcNow, companyId, companyName) { }
}

// ── Auth ──────────────────────────────────────────────────────────────────────

public sealed record UserLoggedInEvent(
    Guid EventId,
    DateTime OccurredOn,
    Guid UserId,
    string Username,
    string DeviceId) : IDomainEvent
{
    public UserLoggedInEvent(Guid userId, string username, string deviceId)
        : this(Guid.NewGuid(), DateTime.UtcNow, userId, username, deviceId) { }
}

/// <summary>
/// Identifies the account by username alone, with no user id field.
/// </summary>
public sealed record UserLoginFailedEvent(
    Guid EventId,
    DateTime OccurredOn,
    string Username,
    int FailedAttempts,
    bool AccountLocked) : IDomainEvent
{
    /// <summary>
    /// FailedAttempts and AccountLocked are stored exactly as passed, and nothing here checks that
    /// they agree.
    /// </summary>
    public UserLoginFailedEvent(string username, int failedAttempts, bool accountLocked)
        : this(Guid.NewGuid(), DateTime.UtcNow, username, failedAttempts, accountLocked) { }
}

public sealed record UserPermissionsChangedEvent(
    Guid EventId,
    DateTime OccurredOn,
    Guid UserId,
    string Username) : IDomainEvent
{
    public UserPermissionsChangedEvent(Guid userId, string username)
        : this(Guid.NewGuid(), DateTime.UtcNow, userId, username) { }
}

// ── Finance ───────────────────────────────────────────────────────────────────

public sealed record FinancialYearClosedEvent(
    Guid EventId,
    DateTime OccurredOn,
    Guid FinancialYearId,
    string YearName,
    string ClosedBy) : IDomainEvent
{
    /// <summary>
    /// ClosedBy is kept as a plain string rather than a user id.
    /// </summary>
    public FinancialYearClosedEvent(Guid financialYearId, string yearName, string closedBy)
        : this(Guid.NewGuid(), DateTime.UtcNow, financialYearId, yearName, closedBy) { }
}
