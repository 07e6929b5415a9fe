/*
 * Carries the answer on whether a machine should update: the target version, package key, hashes
 * and notes, or the error from a failed check.
 */
namespace Lornelor.Application.Common.Updates;

/// <summary>
/// The answer to "should this machine update, and to what".
/// </summary>
public sealed record AppUpdateDecision(
    bool UpdateRequired,
    string InstalledVersion,
    string? PublishedVersion,
    string Notes,
    string? PackageKey,
    string? PackageSha256,
    string? CheckError,
    string? SetupSha256 = null)
{
    /// <summary>
    /// Means no update is needed: notes are empty and every optional field is null.
    /// </summary>
    public static AppUpdateDecision None(string installedVersion) =>
        new(false, installedVersion, null, string.Empty, null, null, null);

    /// <summary>
    /// Like None, but keeps the error text, so a failed check still reports UpdateRequired as
    /// false.
    /// </summary>
    public static AppUpdateDecision Unavailable(string installedVersion, string error) =>
        new(false, installedVersion, null, string.Empty, null, null, error);
}
