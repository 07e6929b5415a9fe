/*
 * Requests an import run of a sheet as of a given date. Both confirmation flags default to false,
 * and the command is marked as affecting dashboard stats.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Import;

public record RunImportCommand(ImportKind Kind, ImportSheet Sheet, ExistingRecords Existing,
    DateTime AsOf, bool PeriodConfirmed = false, bool LookAlikesConfirmed = false)
    : IRequest<Result<ImportRunResult>>, IAffectsDashboardStats;
