namespace Lornelor.Application.Common.Helpers;

/// <summary>The one rule for list paging: page numbers start at 1, page sizes stay within bounds.</summary>
public static class PaginationHelper
{
    public const int DefaultPageSize = 50;
    public const int MaxPageSize = 500;

    /// <summary>A requested page size, or the default when none (or a non-positive one) is asked for.</summary>
    public static int Resolve(int? pageSize) =>
        pageSize is > 0 ? Math.Min(pageSize.Value, MaxPageSize) : DefaultPageSize;

    /// <summary>The page (at least 1) and the page size clamped to 1..<see cref="MaxPageSize"/>.</summary>
    public static (int Page, int PageSize) Validate(int page, int pageSize) =>
        (Math.Max(1, page), Math.Clamp(pageSize, 1, MaxPageSize));
}
