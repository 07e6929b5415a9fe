namespace Lornelor.Domain.Entities;

/// <summary>One direct message between two users (or a buzz). Lives with the company data so it syncs everywhere.</summary>
public sealed class ChatMessage : Lornelor.Domain.Entities.BaseEntity
{
    public System.Guid CompanyId { get; private set; }

    public System.Guid FromUserId { get; private set; }

    public System.Guid ToUserId { get; private set; }

    public string Text { get; private set; } = string.Empty;

    /// <summary>A "buzz" — a loud nudge to the recipient.</summary>
    public bool IsBuzz { get; private set; }

    public System.DateTime? ReadOn { get; private set; }

    private ChatMessage()
    {
    }

    /// <summary>
    /// Text over 2000 characters keeps only its first 2000 without error. A null text throws on
    /// Length.
    /// </summary>
    public ChatMessage(System.Guid companyId, System.Guid fromUserId, System.Guid toUserId, string text, bool isBuzz, string? deviceId, string? createdBy)
    {
        CompanyId = companyId;
        FromUserId = fromUserId;
        ToUserId = toUserId;
        Text = text.Length > 2000 ? text.Substring(0, 2000) : text;
        IsBuzz = isBuzz;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public void MarkRead()
    {
        // Keeps the first read time, so repeat calls change nothing.
        if (ReadOn is null) ReadOn = System.DateTime.UtcNow;
    }
}
