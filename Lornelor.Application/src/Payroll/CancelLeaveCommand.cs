using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Remove a leave entry recorded in error.</summary>
public sealed record CancelLeaveCommand(Guid EntryId) : IRequest<Result>;
