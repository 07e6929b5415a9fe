namespace Lornelor.Application.Common.Behaviors;

/// <summary>How a request <i>names</i> its behaviour — conventions every request follows.</summary>
public static class RequestKinds
{
    /// <summary>A query, a fetch (<c>GetXxx</c>) or a search (<c>SearchXxx</c>) is a read.</summary>
    public static bool IsRead(Type type) => type.Name.EndsWith("Query", StringComparison.Ordinal)
                                            || type.Name.StartsWith("Get", StringComparison.Ordinal)
                                            || type.Name.StartsWith("Search", StringComparison.Ordinal);
}
