using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// IsOpen treats every status except Won and Lost as open, including any status not named here.
/// </summary>
public sealed record LeadDto(
    Guid Id,
    string Name,
    string? CompanyName,
    string? Phone,
    string? Email,
    string? City,
    string? Source,
    LeadStatus Status,
    decimal ExpectedValue,
    string? AssignedTo,
    DateTime? NextFollowUp,
    string? Notes,
    string? LostReason,
    Guid? CustomerId,
    IReadOnlyList<LeadActivity> Activities,
    DateTime CreatedOn)
{
    /// <summary>A lead that is still being worked on, i.e. not yet won or lost.</summary>
    public bool IsOpen => Status is not LeadStatus.Won and not LeadStatus.Lost;
}

/// <summary>One logged contact with a lead.</summary>
public sealed record LeadActivity(DateTime Date, string Note, string? By);
