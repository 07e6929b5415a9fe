using MediatR;

using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Audit;

/// <summary>One human-readable line of a single instrument's history — "on &lt;date&gt;, &lt;who&gt; &lt;what&gt;" — for the hover panel of History.</summary>
public sealed record DocumentTrailEntry(DateTime On, string Who, string What)
{
	/// <summary>The single line the panel shows, already formatted in the user's timezone.</summary>
	public string Text => $"{On.ToLocalTime():dd MMM yyyy, hh:mm tt}  ·  {Who}  ·  {What}";
}

/// <summary>The one instrument's custody trail.</summary>
public sealed record GetDocumentTrailQuery(Guid DocumentId) : IRequest<Result<IReadOnlyList<DocumentTrailEntry>>>;
