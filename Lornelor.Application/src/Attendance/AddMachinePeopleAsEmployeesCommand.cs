/*
 * Request to add machine people as employees; its result carries an int.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Attendance;

public sealed record AddMachinePeopleAsEmployeesCommand(
    IReadOnlyList<NewMachineEmployee> People) : IRequest<Result<int>>;
