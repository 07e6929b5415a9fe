namespace Lornelor.Application.Features.Account;

/// <summary>A download link.</summary>
public interface ILornelorDownloadLink
{
    /// <summary>
    /// Url is nullable, so callers must handle a missing link.
    /// </summary>
    string? Url { get; }
}
