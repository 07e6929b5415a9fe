namespace Lornelor.Application.Common;

/// <summary>
/// One seam for every request that posts a business document, so
/// <see cref="Behaviors.BooksLockBehavior{TRequest, TResponse}"/> runs once
/// for all such requests with no per-handler duplication.
/// </summary>
public interface IPostsToBooks
{
    /// <summary>
    /// Null means BooksLockBehavior checks today's local date instead.
    /// </summary>
    DateTime? PostingDate { get; }
}
