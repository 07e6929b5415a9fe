namespace Lornelor.Application.Features.Verification;

/// <summary>
/// One chat message between two staff: who sent it to whom, its text, whether it was a buzz
/// (a nudge), when it was sent and when the recipient read it (null while unread).
/// </summary>
public sealed record ChatEntry(
    Guid Id,
    Guid FromUserId,
    Guid ToUserId,
    string Text,
    bool IsBuzz,
    DateTime SentOn,
    DateTime? ReadOn = null);
