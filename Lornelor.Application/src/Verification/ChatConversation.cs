namespace Lornelor.Application.Features.Verification;

/// <summary>One row in the inbox — the person you're talking with and the latest exchange.</summary>
public sealed record ChatConversation(
    Guid OtherUserId,
    string LastText,
    DateTime? LastOn,
    int Unread);
