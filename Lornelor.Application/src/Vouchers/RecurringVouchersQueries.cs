/*
 * Lists the current company's recurring voucher schedules as DTOs for the register card. The
 * handler first needs a company from the tenant scope, then reads the schedules without tracking
 * and builds the DTOs inside the database query. The DTO turns its kind and frequency enums into
 * display labels.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>A voucher repeat cadence as the register card reads it.</summary>
public record RecurringVoucherDto(
    Guid Id,
    Guid SourceVoucherId,
    string SourceNumber,
    VoucherKind Kind,
    string Description,
    decimal Amount,
    RecurringFrequency Frequency,
    DateTime NextRunOn,
    DateTime? EndOn,
    bool IsActive,
    DateTime? LastRunOn,
    string LastVoucherNumber,
    int TimesMade)
{
    /// <summary>
    /// Any kind other than Receipt or Payment shows as "Journal".
    /// </summary>
    public string KindText => Kind switch { VoucherKind.Receipt => "Receipt", VoucherKind.Payment => "Payment", _ => "Journal" };
    /// <summary>
    /// Any frequency not named here, monthly included, shows as "Every month".
    /// </summary>
    public string EveryText => Frequency switch { RecurringFrequency.Weekly => "Every week", RecurringFrequency.Quarterly => "Every 3 months", RecurringFrequency.Yearly => "Every year", _ => "Every month" };
}

public record GetRecurringVouchersQuery() : IRequest<Result<IReadOnlyList<RecurringVoucherDto>>>;

public sealed class GetRecurringVouchersQueryHandler : IRequestHandler<GetRecurringVouchersQuery, Result<IReadOnlyList<RecurringVoucherDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetRecurringVouchersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<RecurringVoucherDto>>> Handle(GetRecurringVouchersQuery request, CancellationToken ct)
    {
        // With no company in scope the handler returns the missing-company failure before touching
        // the database.
        if (!TenantScope.TryGetCompanyId(out Guid companyId)) return TenantScope.MissingCompany<IReadOnlyList<RecurringVoucherDto>>();

        // Active schedules sort first, because true sorts above false when descending, and each
        // group is ordered by the soonest next run.
        IReadOnlyList<RecurringVoucherDto> rows = await _db.RecurringVoucherSchedules.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .OrderByDescending(s => s.IsActive).ThenBy(s => s.NextRunOn)
            .Select(s => new RecurringVoucherDto(
                s.Id, s.SourceVoucherId, s.SourceNumber, s.Kind, s.Description, s.Amount, s.Frequency, s.NextRunOn, s.EndOn,
                s.IsActive, s.LastRunOn, s.LastVoucherNumber, s.TimesMade))
            .ToListAsync(ct);

        // No schedules still gives a success with an empty list.
        return Result.Success(rows);
    }
}
