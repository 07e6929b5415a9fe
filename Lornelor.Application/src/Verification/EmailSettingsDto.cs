namespace Lornelor.Application.Features.Verification;

/// <summary>What gets sent out — read side, so the password is never returned (only whether one is set).</summary>
public sealed record EmailSettingsDto(string Host, int Port, bool UseSsl, string UserName, string From, bool HasPassword);
