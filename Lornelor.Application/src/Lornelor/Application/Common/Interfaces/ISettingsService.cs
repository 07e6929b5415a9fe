/*
 * Key-value preferences, read either as strings or as a typed value, with a caller-supplied
 * default.
 */
namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// The preferences store.
/// </summary>
public interface ISettingsService
{
    Task<string?> GetAsync(string key, string? defaultValue = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// New values go into the General category unless the caller names another one.
    /// </summary>
    Task SetAsync(string key, string value, string category = "General", CancellationToken cancellationToken = default);
    Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default);
}
