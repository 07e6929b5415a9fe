namespace Lornelor.Application.Common.Interfaces;

/// <summary>A small cache facade.</summary>
public interface IAppCache
{
    /// <summary>
    /// The result is nullable, so callers must treat null as no cached value before using it.
    /// </summary>
    Task<string?> GetStringAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, expiring after <paramref name="ttl"/>.</summary>
    Task SetStringAsync(string key, string value, TimeSpan? ttl, CancellationToken cancellationToken = default);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/> with no expiry.</summary>
    Task SetStringAsync(string key, string value, CancellationToken ct) => SetStringAsync(key, value, null, ct);

    /// <summary>
    /// After removal, the next GetStringAsync for this key cannot return the old value.
    /// </summary>
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Increments the counter at <paramref name="key"/> and returns the new value.</summary>
    Task<long?> IncrementAsync(string key, CancellationToken cancellationToken = default);
}
