/*
 * MediatR request asking for one load sheet by its Guid.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Sending it yields a Result wrapping a LoadSheetDto.
/// </summary>
public sealed record GetLoadSheetQuery(Guid Id) : IRequest<Result<LoadSheetDto>>;
