namespace Lornelor.Application.Common.Caching;

/// <summary>
/// The one naming scheme for <see cref="Interfaces.IAppCache"/> keys, so one business's entries
/// can never be read as another's and shared lists never clash with a business's own.
/// </summary>
public static class CacheKeys
{
    private const string Prefix = "lornelor";

    /// <summary>An entry that belongs to one business: <c>lornelor:shop:{id}:{key}</c>.</summary>
    public static string Shop(Guid companyId, string key) => $"{Prefix}:shop:{companyId:N}:{key}";

    /// <summary>A list fetched from FBR, the same for every business: <c>lornelor:fbr:{key}</c>.</summary>
    public static string Fbr(string key) => $"{Prefix}:fbr:{key}";
}
