/*
 * Returns, for the company in tenant scope, the employee loan and advance balances computed by
 * EmployeeLoanBook.LoadAsync, wrapped in a success result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Each employee's outstanding loan and advance.
/// </summary>
public sealed record GetEmployeeLoansQuery : IRequest<Result<IReadOnlyList<EmployeeLoanBalanceDto>>>;

public sealed class GetEmployeeLoansQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetEmployeeLoansQuery, Result<IReadOnlyList<EmployeeLoanBalanceDto>>>
{
    public async Task<Result<IReadOnlyList<EmployeeLoanBalanceDto>>> Handle(GetEmployeeLoansQuery request, CancellationToken ct)
    {
        // Without a company in tenant scope, the handler returns the MissingCompany failure and
        // reads no loan data.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<EmployeeLoanBalanceDto>>();

        // The list from LoadAsync is returned as it is, with no filtering or sorting here.
        return Result.Success<IReadOnlyList<EmployeeLoanBalanceDto>>(
            await EmployeeLoanBook.LoadAsync(db, companyId, null, ct));
    }
}
