using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Sets a voucher to repeat, or changes an existing repeat cadence when its id is given.
/// </summary>
public record SaveRecurringVoucherCommand(
    Guid? Id,
    Guid SourceVoucherId,
    RecurringFrequency Frequency,
    DateTime NextRunOn,
    DateTime? EndOn) : IRequest<Result<Guid>>;

public sealed class SaveRecurringVoucherCommandHandler : IRequestHandler<SaveRecurringVoucherCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveRecurringVoucherCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveRecurringVoucherCommand request, CancellationToken ct)
    {
        // Repeating a voucher needs the right to create journal entries. This is checked before
        // the company scope, so a user without it gets the permission message first.
        string? denied = PermissionGuard.Deny(_currentUser, nameof(FinancePermissions.CanCreateJournalEntry), "repeat vouchers");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out Guid companyId)) return TenantScope.MissingCompany<Guid>();

        // The source voucher the cadence copies from. Looked up here, under the company scope, so a voucher
        // from another company can never be copied into this one.
        Voucher? source = await _db.Vouchers.AsNoTracking().FirstOrDefaultAsync(v => v.Id == request.SourceVoucherId && v.CompanyId == companyId, ct);
        if (source is null) return Result.Failure<Guid>("Choose the voucher to repeat.");
        if (source.IsCancelled) return Result.Failure<Guid>(source.VoucherNumber + " is cancelled; choose another voucher.");

        // Only the dates are compared, so an end on the same day as the next date passes whatever
        // the times.
        if (request.EndOn is DateTime endOn && endOn.Date < request.NextRunOn.Date)
            return Result.Failure<Guid>("The end date is before the next date.");

        // Falls back to the username when there is no user id, and stays null if both are missing.
        string? userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The posting note is the part that repeats: the narration, else the payee, else the reference,
        // else the voucher number of the source.
        string description = source.Narration ?? source.PayeeName ?? source.Reference ?? source.VoucherNumber;

        RecurringVoucherSchedule schedule;
        if (request.Id is Guid id)
        {
            // An id from another company, or one that does not exist, reads as not found.
            RecurringVoucherSchedule? existing = await _db.RecurringVoucherSchedules
                .FirstOrDefaultAsync(s => s.Id == id && s.CompanyId == companyId, ct);
            if (existing is null) return Result.Failure<Guid>("Not found.");
            // Edited in place; the source, description and amount are taken afresh from the chosen voucher.
            existing.Change(source.Id, source.VoucherNumber, source.Kind, description, source.Amount, request.Frequency, request.NextRunOn, request.EndOn, userId);
            schedule = existing;
        }
        else
        {
            // The device id is recorded only when the schedule is created, because Change does not
            // take it.
            schedule = new RecurringVoucherSchedule(companyId, source.Id, source.VoucherNumber, source.Kind, description, source.Amount, request.Frequency, request.NextRunOn, request.EndOn, _device.DeviceId, userId);
            _db.RecurringVoucherSchedules.Add(schedule);
        }

        // One save covers both the new schedule and the in-place edit.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(schedule.Id);
    }
}

public record StopRecurringVoucherCommand(Guid Id) : IRequest<Result>;
