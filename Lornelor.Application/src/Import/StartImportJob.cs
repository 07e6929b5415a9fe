/*
 * MediatR requests: one starts an import job and yields its Guid, the other fetches a job's
 * status.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Both confirmation flags default to false.
/// </summary>
public sealed record StartImportJobCommand(
    ImportKind Kind,
    ImportSheet Sheet,
    ExistingRecords Existing,
    DateTime AsOf,
    bool PeriodConfirmed = false,
    bool LookAlikesConfirmed = false)
    : IRequest<Result<Guid>>;

public sealed record GetImportJobQuery(Guid? JobId = null) : IRequest<Result<ImportJobStatus>>;
