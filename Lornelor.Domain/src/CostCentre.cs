using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class CostCentre : BaseEntity
{
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;

    private CostCentre() { }

    /// <summary>
    /// Code and name are stored as given, without trimming or validation. New cost centres start
    /// active.
    /// </summary>
    public CostCentre(Guid companyId, string code, string name, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        Code = code; Name = name; IsActive = true;
        DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public bool IsActive { get; private set; }

    // ── Cost-centre hierarchy + profile ────────

    /// Category of the cost centre (free text).
    public string? Kind { get; private set; }

    /// Parent cost centre (null = top level).
    public Guid? ParentId { get; private set; }

    public string? Manager { get; private set; }
    public string? Location { get; private set; }
    public string? Phone { get; private set; }
    public string? Email { get; private set; }
    public DateTime? StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    /// Budget for the year (never negative).
    public decimal AnnualBudget { get; private set; }
    public string? Notes { get; private set; }

    /// <summary>
    /// Replaces all three fields as given and flags the cost centre for sync.
    /// </summary>
    public void Change(string code, string name, bool isActive, string modifiedBy)
    {
        Code = code; Name = name; IsActive = isActive;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; SyncStatus = SyncStatus.Pending;
    }

    /// Sets the full profile (everything beyond Code/Name/IsActive). Blank text
    /// values are stored as null, and a cost centre can't be its own parent
    /// (self-parent is silently dropped to null).
    public void SetDetails(
        string? kind,
        Guid? parentId,
        string? manager,
        string? location,
        string? phone,
        string? email,
        DateTime? startDate,
        DateTime? endDate,
        decimal annualBudget,
        string? notes,
        string modifiedBy)
    {
        static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        Kind = Clean(kind);
        // Only a direct self-reference is dropped, by comparing with this entity's own Id.
        ParentId = parentId == Id ? null : parentId;
        Manager = Clean(manager);
        Location = Clean(location);
        Phone = Clean(phone);
        Email = Clean(email);
        // Times are dropped, keeping only the date.
        StartDate = startDate?.Date;
        EndDate = endDate?.Date;
        // Negative budgets become 0, e.g. -500 gives 0.
        AnnualBudget = Math.Max(0, annualBudget);
        Notes = Clean(notes);

        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; SyncStatus = SyncStatus.Pending;
    }
}
