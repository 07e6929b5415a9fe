using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Verification;

/// The space a Business Chat conversation lives in — the current BUSINESS (client company) when there
/// is one, otherwise the company you're signed into.
public static class ChatSpace
{
    /// The space conversations are filed under for <paramref name="companyId"/> — the current
    /// business (client company) when there is one, else that company.
    public static Guid Of(Guid companyId) => CurrentCompanyAccessor.ClientId ?? companyId;
}

/// <summary>
/// One person in the Business Chat list — id, how to show them, the unread count and the
/// thread's latest message.
/// </summary>
public sealed record ChatContactDto(
    Guid UserId, string Name, string Role,
    int Unread, string? LastText, DateTime? LastOn)
{
    public bool HasUnread => Unread > 0;
}
