/*
 * Returns the most recent salary payments for the current tenant's company as DTOs wrapped in a
 * Result. The handler first resolves the company id from TenantScope and returns its
 * missing-company failure when none is set, then runs a read-only query limited to a clamped row
 * count.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Payroll;

public record GetRecentSalaryPaymentsQuery(int Take = 50)
    : IRequest<Result<IReadOnlyList<SalaryPaymentDto>>>;

public sealed class GetRecentSalaryPaymentsQueryHandler
    : IRequestHandler<GetRecentSalaryPaymentsQuery, Result<IReadOnlyList<SalaryPaymentDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetRecentSalaryPaymentsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<SalaryPaymentDto>>> Handle(
        GetRecentSalaryPaymentsQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SalaryPaymentDto>>();

        // Out-of-range counts are clamped, not rejected: a Take of 0 or less returns one row, and
        // 1000 returns 500.
        var take = Math.Clamp(request.Take, 1, 500);

        // Only undeleted payments that have a journal entry are listed, and CreatedOn orders
        // payments that share a PaymentDate.
        var rows = await _context.SalaryPayments
            .AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.JournalEntryId != null)
            .OrderByDescending(p => p.PaymentDate)
            .ThenByDescending(p => p.CreatedOn)
            .Take(take)
            .Select(p => new SalaryPaymentDto(
                p.Id, p.DocumentNumber, p.EmployeeId, p.EmployeeName,
                p.GrossAmount, p.Deductions, p.NetAmount, p.PaymentDate, p.PeriodLabel,
                p.IncomeTax, p.EobiEmployee, p.Bonus))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<SalaryPaymentDto>>(rows);
    }
}
