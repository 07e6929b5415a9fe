using System.Collections.Concurrent;
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Outcome of one run over the due recurring-invoice schedules: how many invoices were left as
/// drafts, how many were confirmed, and the numbers they were issued under.
/// </summary>
public sealed record ProcessDueRecurringInvoicesResult(int DraftCount, int ConfirmedCount, IReadOnlyList<string> InvoiceNumbers)
{
    public int TotalCount => DraftCount + ConfirmedCount;
}

/// <summary>
/// Creates and updates a recurring bill's schedule from the invoice it belongs to. Turning the
/// recurrence off deactivates an existing schedule.
/// </summary>
public static class RecurringInvoiceScheduleUpsert
{
    /// <summary>
    /// This only stages the add or update on the context. Nothing is saved here, so the caller's
    /// save commits it.
    /// </summary>
    public static async Task ApplyAsync(
        IApplicationDbContext context,
        Guid companyId,
        Guid sourceInvoiceId,
        Guid customerId,
        Guid warehouseId,
        DateTime invoiceDate,
        DateTime? dueDate,
        RecurringInvoiceInput? input,
        string deviceId,
        string userId,
        CancellationToken cancellationToken)
    {
        var existing = await context.RecurringInvoiceSchedules
            .FirstOrDefaultAsync(s => s.CompanyId == companyId && s.SourceInvoiceId == sourceInvoiceId, cancellationToken);

        // A missing or disabled input leaves no active schedule. If there is no schedule yet,
        // nothing is created.
        if (input == null || !input.Enabled)
        {
            existing?.Deactivate(userId);
            return;
        }

        // An undefined frequency value falls back to monthly instead of failing.
        var frequency = Enum.IsDefined(input.Frequency) ? input.Frequency : RecurringFrequency.Monthly;
        var nextRunOn = input.NextRunOn?.Date ?? RecurringInvoiceCalendar.DefaultNextRun(invoiceDate, frequency);
        if (nextRunOn <= invoiceDate.Date)
        {
            // A cycle anchored on the very date it's issued can never really be "next" — roll
            // forward to the one that would have followed it, whether the operator typed something
            // in the past (never legitimately helpful) or the picker just ended up on the same day.
            nextRunOn = RecurringInvoiceCalendar.DefaultNextRun(invoiceDate, frequency);
        }

        // The due date is kept as an offset in days: issued 1 March and due 15 March gives 14. A
        // due date on or before the issue date, or no due date, gives 0.
        var dueInDays = dueDate.HasValue && dueDate.Value.Date > invoiceDate.Date
            ? (dueDate.Value.Date - invoiceDate.Date).Days
            : 0;

        if (existing == null)
        {
            context.RecurringInvoiceSchedules.Add(new RecurringInvoiceSchedule(
                companyId, sourceInvoiceId, customerId, warehouseId, frequency, nextRunOn,
                input.AutoConfirm, dueInDays, input.EndOn, deviceId, userId));
        }
        else
        {
            existing.Update(customerId, warehouseId, frequency, nextRunOn, input.AutoConfirm, dueInDays, input.EndOn, userId);
        }
    }
}
