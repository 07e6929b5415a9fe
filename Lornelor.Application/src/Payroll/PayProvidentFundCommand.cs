/*
 * Requests a PF contribution for one employee, with both shares, an optional funding account and
 * notes, posted on Date.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

public sealed record PayProvidentFundCommand(
    Guid EmployeeId,
    DateTime Date,
    decimal EmployeeShare,
    decimal EmployerShare,
    Guid? PaidFromAccountId,
    string? Notes) : IRequest<Result<Guid>>, IPostsToBooks
{
    public DateTime? PostingDate => Date;
}
