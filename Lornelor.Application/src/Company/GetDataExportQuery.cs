/*
 * A MediatR request naming a table and an optional month, answered with a Result wrapping a
 * DataExportPageDto.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company;

public sealed record GetDataExportQuery(string Table, DateTime? Month = null) : IRequest<Result<DataExportPageDto>>;
