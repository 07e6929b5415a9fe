/*
 * Reads the current company's post-dated cheques as flat DTOs, optionally narrowed by direction or
 * to pending ones. The handler resolves the company from TenantScope first, applies the filters to
 * an untracked query, then sorts and projects in the database before wrapping the list in a
 * success Result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Cheques;

public record ChequeDto(
    Guid Id, ChequeDirection Direction, Guid PartyId, string PartyName,
    string ChequeNumber, string BankName, DateTime ChequeDate, decimal Amount,
    Guid? CashBankAccountId, string? Notes, ChequeStatus Status,
    DateTime? StatusDate, string? StatusNote, Guid? VoucherId, string? VoucherNumber)
{
    public bool IsPending => Status == ChequeStatus.Pending;
    public bool IsCleared => Status == ChequeStatus.Cleared;
    /// <summary>
    /// Whole days from today to the cheque date, with times ignored. The value is negative once the
    /// date has passed: a cheque dated the 10th, checked on the 12th, gives -2.
    /// </summary>
    public int DaysToGo(DateTime today) => (ChequeDate.Date - today.Date).Days;
}

/// <summary>All post-dated cheques — optionally filtered to just receivables or just payables.</summary>
public record GetChequesQuery(ChequeDirection? Direction = null, bool PendingOnly = false)
    : IRequest<Result<IReadOnlyList<ChequeDto>>>;

public sealed class GetChequesQueryHandler : IRequestHandler<GetChequesQuery, Result<IReadOnlyList<ChequeDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetChequesQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<ChequeDto>>> Handle(GetChequesQuery request, CancellationToken cancellationToken)
    {
        // Without a company in scope nothing is queried, and the failure from TenantScope is
        // returned instead.
        if (!TenantScope.TryGetCompanyId(out Guid companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ChequeDto>>();

        var q = _context.PostDatedCheques.AsNoTracking().Where(c => c.CompanyId == companyId);
        if (request.Direction is { } d) q = q.Where(c => c.Direction == d);
        if (request.PendingOnly) q = q.Where(c => c.Status == ChequeStatus.Pending);

        // Sorts by the enum order of Status, then by date and number, so each status group lists
        // its earliest cheques first.
        var cheques = await q.OrderBy(c => c.Status).ThenBy(c => c.ChequeDate).ThenBy(c => c.ChequeNumber)
            .Select(c => new ChequeDto(c.Id, c.Direction, c.PartyId, c.PartyName, c.ChequeNumber, c.BankName, c.ChequeDate, c.Amount,
                c.CashBankAccountId, c.Notes, c.Status, c.StatusDate, c.StatusNote, c.VoucherId, c.VoucherNumber))
            .ToListAsync(cancellationToken);

        return Result.Success<IReadOnlyList<ChequeDto>>(cheques);
    }
}
