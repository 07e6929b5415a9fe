using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The screen that owns an entry, and the customer or record it opens on.
/// </summary>
public record EntryScreenDto(
    string Route,
    string Name,
    Guid? CustomerId = null,
    Guid? RecordId = null);

/// <summary>Work out which screen owns an entry.</summary>
public record GetEntryScreenQuery(Guid EntryId) : IRequest<Result<EntryScreenDto>>;
