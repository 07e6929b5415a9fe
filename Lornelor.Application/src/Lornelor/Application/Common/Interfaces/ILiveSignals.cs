namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Per-user live signals: a bell ping and chat pings.
/// </summary>
public interface ILiveSignals
{
    /// <summary>Pings the user's bell.</summary>
    void Bell(Guid companyId, Guid userId);

    /// <summary>Pings the recipient's chat.</summary>
    void Chat(Guid companyId, Guid userId, Guid fromUserId);

    /// <summary>Pings the sender that the recipient read.</summary>
    void ChatRead(Guid companyId, Guid userId, Guid readerUserId);
}
