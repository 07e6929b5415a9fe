using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Provident-fund 현황 — 직원별 PF 계좌 잔액.
/// 기초(이월) 잔액은 직원 정보의 입력값이다. 추가는 분개가 연결된 급여 지급분
/// (<c>SalaryPayment.PfEmployee</c> / <c>PfEmployer</c>)에서, 인출은 <c>ProvidentFundPayout</c>에서 읽는다.
///
/// 로드는 <b>세 번의 배치 질의</b>로 끊는다 — 직원 목록, 추가 누계, 인출 누계.
/// 직원별 질의를 날리면 직원 수만큼 왕복이 생긴다.
/// </summary>
public sealed class GetProvidentFundBookQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetProvidentFundBookQuery, Result<IReadOnlyList<PfBalanceDto>>>
{
    public async Task<Result<IReadOnlyList<PfBalanceDto>>> Handle(
        GetProvidentFundBookQuery request, CancellationToken ct)
    {
        // Without a company in scope, return the failure before running any query.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PfBalanceDto>>();

        return Result.Success(await LoadAsync(db, companyId, ct));
    }

    /// <summary>
    /// 현재 회사의 전 직원 PF 현황.
    /// <para>
    /// 회사 범위와 삭제 여부는 쿼리 필터에 기대지 않고 <b>여기서 명시한다.</b>
    /// </para>
    /// </summary>
    internal static async Task<IReadOnlyList<PfBalanceDto>> LoadAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Deleted employees are dropped here, so their payments and payouts never reach a row.
        var employees = await db.Employees.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted)
            .ToListAsync(ct);

        // Only payments with a journal entry count as contributions; unposted payments are left
        // out.
        var added = await db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted
                && p.JournalEntryId != null && (p.PfEmployee > 0 || p.PfEmployer > 0))
            .GroupBy(p => p.EmployeeId)
            .Select(g => new { EmployeeId = g.Key, Employee = g.Sum(p => p.PfEmployee), Employer = g.Sum(p => p.PfEmployer) })
            .ToDictionaryAsync(x => x.EmployeeId, ct);

        // Payouts have no posting condition; every undeleted payout is summed.
        var paid = await db.ProvidentFundPayouts.AsNoTracking()
            .Where(o => o.CompanyId == companyId && !o.IsDeleted)
            .GroupBy(o => o.EmployeeId)
            .Select(g => new { EmployeeId = g.Key, Employee = g.Sum(o => o.EmployeeShare), Employer = g.Sum(o => o.EmployerShare) })
            .ToDictionaryAsync(x => x.EmployeeId, ct);

        // Employees with no payments or payouts get 0 for those parts. The six parts stay separate
        // and no net balance is worked out here. Active employees sort first, then by code.
        return employees
            .Select(e => new PfBalanceDto(
                e.Id, e.Code, e.Name, e.IsActive, e.PfApplies,
                e.PfOpeningEmployee, e.PfOpeningEmployer,
                added.TryGetValue(e.Id, out var a) ? a.Employee : 0m,
                added.TryGetValue(e.Id, out var b) ? b.Employer : 0m,
                paid.TryGetValue(e.Id, out var c) ? c.Employee : 0m,
                paid.TryGetValue(e.Id, out var d) ? d.Employer : 0m))

            // 적용 대상이 아니고 기초·움직임이 모두 0인 직원은 보여줄 게 없다.
            .Where(r => r.PfApplies
                || r.OpeningEmployee + r.OpeningEmployer + r.AddedEmployee + r.AddedEmployer
                   + r.PaidOutEmployee + r.PaidOutEmployer != 0m)
            .OrderByDescending(r => r.IsActive)
            .ThenBy(r => r.Code)
            .ToList();
    }
}
