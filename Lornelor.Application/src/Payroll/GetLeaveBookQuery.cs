using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Asks for the leave book, optionally as of a given date.
/// </summary>
public sealed record GetLeaveBookQuery(DateTime? AsOf = null) : IRequest<Result<LeaveBookDto>>;
