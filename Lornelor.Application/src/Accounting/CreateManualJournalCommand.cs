/*
 * Defines the MediatR request for a manual journal entry: its date, optional description and
 * lines, answered with a Guid result.
 */
using MediatR;
using Lornelor.Domain.Enums;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public record CreateManualJournalCommand(DateTime EntryDate, string? Description, IReadOnlyList<JournalLineRequest> Lines) : IRequest<Result<Guid>>;
