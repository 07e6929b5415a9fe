namespace Lornelor.Application.Common;

/// <summary>
/// One email: its subject, its plain-text body and its HTML body.
/// </summary>
public sealed record LornelorEmail(string Subject, string Text, string Html);
