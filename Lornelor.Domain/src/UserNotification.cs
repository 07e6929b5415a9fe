namespace Lornelor.Domain.Entities;

/// <summary>An in-app notification to one user — a message or buzz, shown in a bell list until read.</summary>
public sealed class UserNotification : Lornelor.Domain.Entities.BaseEntity
{
    public System.Guid CompanyId { get; private set; }

    public System.Guid UserId { get; private set; }

    public string Title { get; private set; } = string.Empty;

    public string Body { get; private set; } = string.Empty;

    /// <summary>Optional deep link target — the app's navigate route. May be null for a plain note.</summary>
    public string? Route { get; private set; }

    /// <summary>Optional id of the record to open.</summary>
    public System.Guid? RecordId { get; private set; }

    public bool IsBuzz { get; private set; }

    public System.DateTime? ReadOn { get; private set; }

    /// <summary>When this was forwarded to the user's email inbox.</summary>
    public System.DateTime? EmailedOn { get; private set; }

    private UserNotification()
    {
    }

    /// <summary>
    /// Title is cut to 200 characters and body to 1000 without error, and a null title or body
    /// throws on Length. A null route or record id leaves nothing to open.
    /// </summary>
    public UserNotification(System.Guid companyId, System.Guid userId, string title, string body, string? route, System.Guid? recordId, bool isBuzz, string? deviceId, string? createdBy)
    {
        CompanyId = companyId;
        UserId = userId;
        Title = title.Length > 200 ? title.Substring(0, 200) : title;
        Body = body.Length > 1000 ? body.Substring(0, 1000) : body;
        Route = route;
        RecordId = recordId;
        IsBuzz = isBuzz;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public void MarkRead()
    {
        // Only the first read is recorded, so repeat calls keep the time the notification was
        // first seen.
        if (ReadOn is null) ReadOn = System.DateTime.UtcNow;
    }

    public void MarkEmailed()
    {
        // This is overwritten on every call, so it holds the latest forward.
        EmailedOn = System.DateTime.UtcNow;
    }
}
