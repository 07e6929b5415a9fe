namespace Lornelor.Application.Features.Verification;

/// <summary>One-to-one messages between staff.</summary>
public interface IChatStore
{
    /// <summary>Messages are kept for this long.</summary>
    static readonly TimeSpan KeepFor = TimeSpan.FromDays(60);

    /// <summary>
    /// deviceId may be null; the message is stored under companyId, and no other shop's lookups see
    /// it.
    /// </summary>
    Task SendAsync(Guid companyId, ChatEntry message, string? deviceId, CancellationToken ct);

    /// <summary>Who the user has been talking to, newest conversation first, with the unread count.</summary>
    Task<IReadOnlyList<ChatConversation>> ConversationsAsync(Guid companyId, Guid me, CancellationToken ct);

    /// <summary>One conversation, oldest-first, to the most recent <paramref name="take"/> messages.</summary>
    Task<IReadOnlyList<ChatEntry>> ConversationAsync(Guid companyId, Guid me, Guid other, int take, CancellationToken ct);

    /// <summary>Clears what arrived from <paramref name="other"/>.</summary>
    Task<bool> MarkReadAsync(Guid companyId, Guid me, Guid other, CancellationToken ct);

    /// <summary>
    /// Takes no other user, so this is one total for the user across every sender in the shop.
    /// </summary>
    Task<int> UnreadAsync(Guid companyId, Guid me, CancellationToken ct);

    /// <summary>Removes the chat history of the given users in this shop.</summary>
    Task DeleteShopAsync(Guid companyId, IReadOnlyCollection<Guid> userIds, CancellationToken ct);
}
