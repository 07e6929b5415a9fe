/*
 * Serves the point-of-sale day summary and the closing of that day. Both handlers check the
 * invoice permission and then the tenant company id before any data access. The query builds the
 * summary for the requested date, or for the clock's local time when no date is given. The close
 * command validates the amounts, builds the same summary and creates or updates the one
 * non-deleted closing record for that business date. It then saves, writes an audit entry and
 * builds the summary again for the result.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

/// <summary>Gets the till day.</summary>
public sealed class GetTillDayQueryHandler : IRequestHandler<GetTillDayQuery, Common.Result<TillDayDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Used only to supply the default date when the query carries none.
    /// </summary>
    private readonly IDateTimeProvider _clock;

    /// <summary>Initializes a new instance.</summary>
    public GetTillDayQueryHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDateTimeProvider clock)
    {
        _db = db;
        _currentUser = currentUser;
        _clock = clock;
    }

    /// <summary>Handles the request.</summary>
    public async Task<Common.Result<TillDayDto>> Handle(GetTillDayQuery request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateInvoice", "see the day at the till");
        if (denied is not null)
        {
            return Common.Result.Failure<TillDayDto>(denied);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<TillDayDto>();
        }

        // A missing date falls back to local time, not UTC, so the day shown follows the local
        // calendar.
        return Common.Result.Success(
            await TillDay.ForAsync(_db, companyId, request.Date ?? _clock.LocalNow, ct));
    }
}

/// <summary>Closes the day at the till.</summary>
public sealed class CloseTillDayCommandHandler : IRequestHandler<CloseTillDayCommand, Common.Result<TillDayDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;
    private readonly IAuditService _audit;

    /// <summary>Initializes a new instance.</summary>
    public CloseTillDayCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device,
        IAuditService audit)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
        _audit = audit;
    }

    /// <summary>Handles the request.</summary>
    public async Task<Common.Result<TillDayDto>> Handle(CloseTillDayCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateInvoice", "close the day at the till");
        if (denied is not null)
        {
            return Common.Result.Failure<TillDayDto>(denied);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<TillDayDto>();
        }

        // Zero is accepted for both amounts; only negative values are refused.
        if (request.OpeningFloat < 0 || request.CountedCash < 0)
        {
            return Common.Result.Failure<TillDayDto>("The float and the cash counted can't be below zero.");
        }

        // Reconciled the way the summary shows the day, so the close and what the
        // cashier was looking at agree to the last rupee.
        var day = await TillDay.ForAsync(_db, companyId, request.Date, ct);

        // The full name is shown on the closing when present, with the username as a fallback; the
        // username is still what stamps the new record and the save.
        var signedInBy = string.IsNullOrWhiteSpace(_currentUser.FullName)
            ? _currentUser.Username
            : _currentUser.FullName!;

        // The lookup uses day.Date, the date as the summary resolved it, rather than request.Date,
        // so the closing and the summary always refer to the same day.
        var closing = await _db.TillClosings
            .FirstOrDefaultAsync(c => c.CompanyId == companyId && !c.IsDeleted && c.BusinessDate == day.Date, ct);

        // Closing a day that already has a record applies Close to that record instead of adding a
        // second row for the date.
        if (closing is null)
        {
            closing = new TillClosing(companyId, day.Date, _device.DeviceId, _currentUser.Username);
            _db.TillClosings.Add(closing);
        }

        // The sales and refund figures come from the summary, while the float, counted cash and
        // note come from the request; the close time is taken in UTC.
        closing.Close(
            day.Receipts,
            day.Sales,
            day.CashSales,
            day.CardSales,
            day.WalletSales,
            day.CashRefunds,
            request.OpeningFloat,
            request.CountedCash,
            request.Note,
            signedInBy,
            DateTime.UtcNow);

        // The save runs before the audit call, so a save that throws leaves no audit entry.
        await _db.SaveChangesAsync(_currentUser.Username, ct);

        // Amounts are formatted to two decimal places, and the date reads like "05 Mar 2024".
        await _audit.LogAsync(
            "POS",
            nameof(TillClosing),
            closing.Id,
            AuditAction.Update,
            $"Day closed at the till for {day.Date:dd MMM yyyy}: expected {closing.ExpectedCash:N2}, counted {closing.CountedCash:N2}, " +
                $"difference {closing.Difference:N2}", null, null, ct);

        // The summary is built again after the save rather than reusing the one computed earlier
        // in the method.
        return Common.Result.Success(await TillDay.ForAsync(_db, companyId, day.Date, ct));
    }
}
