using FluentValidation;
using MediatR;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Checks ahead of every save handler that posts to the books:
/// <list type="bullet">
/// <item><description>the books are closed up to a date — a save on it or earlier is turned away, or held for an administrator's approval;</description></item>
/// <item><description>the operator's own entry-date window — a save outside it is put back to them to change;</description></item>
/// <item><description>a date outside the accounting period needs every registered confirmation to agree.</description></item>
/// </list>
/// </summary>
public sealed class BooksLockBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;
    private readonly IReadOnlyList<IOutOfPeriodConfirmation> _confirmations;

    // Optional; without the user and the device a closed month is refused rather than held.
    private readonly ICurrentUserService? _currentUser;
    private readonly IDeviceService? _device;
    private readonly Features.Verification.Notifier? _notifier;

    /// <summary>
    /// Without confirmations the out-of-period check is skipped entirely.
    /// </summary>
    public BooksLockBehavior(IApplicationDbContext context, IDateTimeProvider dateTime,
        IEnumerable<IOutOfPeriodConfirmation>? confirmations = null,
        ICurrentUserService? currentUser = null, IDeviceService? device = null,
        Features.Verification.Notifier? notifier = null)
    {
        _context = context;
        _dateTime = dateTime;
        _confirmations = confirmations?.ToList() ?? [];
        _currentUser = currentUser;
        _device = device;
        _notifier = notifier;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // No company in scope means nothing to look up.
        if (request is IPostsToBooks posting && TenantScope.TryGetCompanyId(out var companyId))
        {
            // No posting date means today's local date. The time is dropped so every comparison is
            // by day.
            var date = (posting.PostingDate ?? _dateTime.LocalNow).Date;

            var (locked, undated) = await BooksLock.CheckDetailAsync(_context, companyId, date, cancellationToken);
            if (locked is not null)
            {
                // A closed month may be held for an administrator's approval instead of refused.
                if (undated)
                {
                    // Only tried when the lock check reports undated.
                    var held = await HoldForClosedMonthAsync(request, companyId, date, cancellationToken);
                    // A held message replaces the refusal. Failure returns null for responses that
                    // are not a Result, and then nothing is returned here.
                    if (held is not null && Failure(held) is TResponse heldFailure) return heldFailure;
                }
                if (Failure(locked) is TResponse lockedFailure) return lockedFailure;
            }

            // The operator's entry-date window is judged in RoleLimits; passing an approval is exempt.
            var windowRefusal = _currentUser?.Limits?.RefusesEntryDate(date, _dateTime.LocalNow);
            // Only applied when the current user carries role limits.
            if (windowRefusal is not null && !VoucherApprovals.IsApproving
                && Failure(windowRefusal) is TResponse windowFailure)
                return windowFailure;

            // Out-of-period confirmation, unless an outer save has already allowed it.
            if (_confirmations.Count > 0 && !OutOfPeriod.IsAllowed)
            {
                // The period is the one current today, not the one around the posting date.
                var (start, end) = await Features.Accounting.AccountingPeriod.CurrentAsync(_context, companyId,
                    _dateTime.LocalNow.Date, cancellationToken);
                if (date < start || date > end)
                {
                    foreach (var confirmation in _confirmations)
                    {
                        // Every confirmation must agree, and the first refusal ends the save.
                        if (!await confirmation.AllowAsync(date, start, end, cancellationToken)
                            && Failure($"Not saved. {date:dd MMM yyyy} is outside the accounting period ({start:dd MMM yyyy} – {end:dd MMM yyyy}).") is TResponse periodFailure)
                            return periodFailure;
                    }
                    // Confirmed out of period — save against the document's own date.
                    using (OutOfPeriod.Allow()) { return await next(); }
                }
            }
        }

        return await next();
    }

    /// <summary>
    /// Holds the document for an administrator's approval. Returns the message to report, or
    /// <c>null</c> when nothing is held and the closed month is simply refused.
    /// </summary>
    private async Task<string?> HoldForClosedMonthAsync(TRequest request, Guid companyId, DateTime date,
        CancellationToken ct)
    {
        // Returning null means the closed month is refused.
        if (_currentUser is null || _device is null) return null;
        if (_currentUser.CurrentRole == UserRole.None) return null;

        // A step of another held document is not held again for the closed month.
        if (VoucherApprovals.IsStepOfAnother(request)) return null;

        var options = await CompanyOptions.LoadAsync(_context, companyId, ct);
        if (!options.MonthClosing.AskApproval) return null;

        // Only a new entry is held; a change in a closed month is refused.
        var finding = request is INeedsApproval need ? need.Approval : null;
        // Any approval action other than Create is refused, never held.
        if (finding is not null && finding.Action != ApprovalAction.Create) return null;
        if (IsChange(request)) return null;

        // A single level that any administrator can approve.
        var level = new ApprovalLevel(0, ["role:Administrator"]);
        var description = $"Dated {date:dd MMM yyyy} (closed month)"
            + (finding is { Description.Length: > 0 } f ? " · " + f.Description : "");
        // The request travels as its JSON. The amount comes from the approval finding, rounded to
        // 2 places, or 0 without one.
        await VoucherApprovals.HoldDocumentAsync(_context, _notifier, _currentUser, _device.DeviceId, companyId,
            "closed-month", typeof(TRequest), System.Text.Json.JsonSerializer.Serialize(request),
            ApprovalAction.Create, null, null, date, amount: Math.Round(finding?.Amount ?? 0, 2), description: description,
            level: level, ct: ct);
        return DocumentApprovalMessages.Held(
            $"this entry in {date:MMMM yyyy} (a closed month)", "any administrator", 1);
    }

    /// <summary>Editing rather than entering — the request already carries one of the ids an edit carries.</summary>
    private static bool IsChange(TRequest request)
    {
        // Only Guid properties count. A missing property, another type or Guid.Empty is treated as
        // a new entry.
        foreach (var name in new[] { "VoucherId", "InvoiceId", "Id", "DocumentId", "EditingId" })
        {
            if (typeof(TRequest).GetProperty(name)?.GetValue(request) is Guid id && id != Guid.Empty) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a failure of TResponse. For any other response type it returns null and the caller
    /// lets the request through.
    /// </summary>
    private static object? Failure(string message)
    {
        var type = typeof(TResponse);
        if (type == typeof(Result)) return Result.Failure(message);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Result<>))
        {
            // Picks the generic Failure<T>(string) overload by reflection and closes it over the T
            // of Result<T>.
            var failure = typeof(Result).GetMethods().First(m =>
                m.Name == "Failure" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            return failure.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [message]);
        }
        return null;
    }
}
