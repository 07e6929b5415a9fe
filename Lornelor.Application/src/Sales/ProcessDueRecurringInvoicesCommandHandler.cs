/*
 * Turns due recurring-invoice schedules of the signed-in user's active company into sales
 * invoices. Handle loads due schedules oldest first and walks each one's occurrences up to a cap.
 * For each occurrence it calls GenerateOccurrenceAsync, which rebuilds the line list from the
 * schedule's source invoice. TryCreateAsync then sends that list through the mediator as a
 * sales-invoice creation command. Changes to the loaded schedules are written by one
 * SaveChangesAsync at the end, and the result tallies drafts, confirmed invoices and the new
 * invoice numbers.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Generates an invoice for every active schedule of the active company whose
/// next occurrence is due by today, and marks each occurrence as generated on
/// its schedule. Uses <see cref="CreateFullSalesInvoiceCommand"/> so posting and
/// numbering stay consistent with every other invoice.
/// </summary>
public sealed class ProcessDueRecurringInvoicesCommandHandler
    : IRequestHandler<ProcessDueRecurringInvoicesCommand, Result<ProcessDueRecurringInvoicesResult>>
{
    /// <summary>
    /// Caps catch-up per run: a schedule five occurrences behind gets three invoices now, and the
    /// rest stay due for the next run.
    /// </summary>
    private const int MaxOccurrencesPerSchedule = 3;

    private readonly IApplicationDbContext _context;
    private readonly IMediator _mediator;
    private readonly IDateTimeProvider _dateTime;
    private readonly ICurrentUserService _currentUser;

    public ProcessDueRecurringInvoicesCommandHandler(
        IApplicationDbContext context,
        IMediator mediator,
        IDateTimeProvider dateTime,
        ICurrentUserService currentUser)
    {
        _context = context;
        _mediator = mediator;
        _dateTime = dateTime;
        _currentUser = currentUser;
    }

    public async Task<Result<ProcessDueRecurringInvoicesResult>> Handle(
        ProcessDueRecurringInvoicesCommand request,
        CancellationToken cancellationToken)
    {
        if (!_currentUser.IsAuthenticated)
        {
            return Result.Failure<ProcessDueRecurringInvoicesResult>(
                "Sign in to generate recurring invoices.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<ProcessDueRecurringInvoicesResult>("No active company for this account. Please sign in again.");
        }

        // Only the local calendar date is compared, so a schedule whose next run falls anywhere on
        // today counts as due.
        var today = _dateTime.LocalNow.Date;
        // The audit identity falls back to the username when no user id is available.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Schedules are loaded without AsNoTracking, so Deactivate and MarkGenerated changes on
        // them are picked up by the save at the end of Handle.
        var dueSchedules = await _context.RecurringInvoiceSchedules
            .Where(s => s.CompanyId == company.Id && s.IsActive && s.NextRunOn <= today)
            .OrderBy(s => s.NextRunOn)
            .ToListAsync(cancellationToken);

        int drafts = 0, confirmed = 0;
        var numbers = new List<string>();

        foreach (var schedule in dueSchedules)
        {
            int created = 0;
            // The loop stops at the cap, when the schedule is deactivated, or once its next run
            // date passes today, so progress depends on the schedule's own state changing after
            // each occurrence.
            while (created < MaxOccurrencesPerSchedule && schedule.IsActive && schedule.NextRunOn.Date <= today)
            {
                var occurrence = schedule.NextRunOn.Date;

                if (schedule.HasEnded(occurrence))
                {
                    schedule.Deactivate(userId);
                    break;
                }

                // An occurrence already recorded as the last one is not invoiced again. It is
                // re-marked with the stored invoice id, or Guid.Empty when none is stored, and
                // does not count toward the cap.
                if (schedule.LastOccurrenceOn == occurrence)
                {
                    schedule.MarkGenerated(occurrence, schedule.LastGeneratedInvoiceId ?? Guid.Empty, userId);
                    continue;
                }

                var generated = await GenerateOccurrenceAsync(schedule, occurrence, cancellationToken);
                // A null result means one of three things: the source invoice is gone or voided, it has no
                // usable lines, or every creation attempt failed. In each case the schedule is
                // deactivated.
                if (generated is null)
                {
                    schedule.Deactivate(userId);
                    break;
                }

                // A schedule set to auto-confirm that fell back to a draft is counted as a draft
                // here.
                if (generated.SaveAsDraft) drafts++; else confirmed++;
                numbers.Add(generated.InvoiceNumber);
                schedule.MarkGenerated(occurrence, generated.Id, userId);
                created++;
            }
        }

        // One save persists every schedule update from this run, including deactivations.
        await _context.SaveChangesAsync(userId, cancellationToken);

        return Result.Success(new ProcessDueRecurringInvoicesResult(drafts, confirmed, numbers));
    }

    private async Task<GeneratedOccurrence?> GenerateOccurrenceAsync(
        RecurringInvoiceSchedule schedule,
        DateTime occurrence,
        CancellationToken cancellationToken)
    {
        // The source invoice is read untracked with its lines and must belong to the schedule's
        // company and be neither deleted nor cancelled.
        var source = await _context.SalesInvoices
            .AsNoTracking()
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == schedule.SourceInvoiceId
                                      && i.CompanyId == schedule.CompanyId
                                      && !i.IsDeleted
                                      && i.Status != Lornelor.Domain.Enums.DocumentStatus.Cancelled, cancellationToken);

        if (source is null)
        {
            return null;
        }

        // Deleted lines and lines with zero or negative quantity are dropped, and the rest keep
        // their line order. Service lines carry their service id and the others their product id,
        // each with the source quantity and unit price.
        var lines = source.Lines
            .Where(l => !l.IsDeleted && l.Quantity > 0)
            .OrderBy(l => l.LineNumber)
            .Select(l => l.IsServiceLine
                ? DocumentLineInput.ForService(l.ServiceId!.Value, l.Quantity, l.UnitPrice)
                : DocumentLineInput.ForProduct(l.ProductId, l.Quantity, l.UnitPrice))
            .ToList();

        if (lines.Count == 0)
        {
            return null;
        }

        // With CreditDays 15 the due date is the occurrence plus 15 days; with 0 or less it is the
        // occurrence plus 30.
        var due = schedule.CreditDays > 0
            ? occurrence.AddDays(schedule.CreditDays)
            : occurrence.AddDays(30);

        var saveAsDraft = !schedule.AutoConfirm;
        var result = await TryCreateAsync(schedule, source, lines, occurrence, due, saveAsDraft, cancellationToken);

        if (result is null && !saveAsDraft)
        {
            // Confirmed pass failed (e.g., insufficient stock) — fall back to a
            // draft so the cycle does not get lost.
            result = await TryCreateAsync(schedule, source, lines, occurrence, due, saveAsDraft: true, cancellationToken);
            if (result is not null)
            {
                return result with { SaveAsDraft = true };
            }
        }

        return result;
    }

    private async Task<GeneratedOccurrence?> TryCreateAsync(
        RecurringInvoiceSchedule schedule,
        SalesInvoice source,
        IReadOnlyList<DocumentLineInput> lines,
        DateTime occurrence,
        DateTime due,
        bool saveAsDraft,
        CancellationToken cancellationToken)
    {
        // Customer and warehouse come from the schedule, while tax, discount and percentage
        // figures are copied from the source invoice; drafts are created without a payment mode.
        var command = new CreateFullSalesInvoiceCommand(
            schedule.CustomerId,
            schedule.WarehouseId,
            lines,
            source.TaxAmount,
            source.FurtherTaxAmount,
            source.FedPayableAmount,
            source.AdvanceTaxAmount,
            source.DiscountAmount,
            source.SalesTaxPercent,
            source.FurtherTaxPercent,
            source.FedPercent,
            source.AdvanceTaxPercent,
            source.DiscountPercent,
            occurrence,
            due,
            saveAsDraft ? null : source.PaymentMode,
            false,
            null,
            null,
            saveAsDraft,
            null,
            null,
            null,
            null);

        var outcome = await _mediator.Send(command, cancellationToken);
        // The failure message is discarded; null tells the caller this attempt failed.
        if (outcome.IsFailure)
        {
            return null;
        }

        return new GeneratedOccurrence(outcome.Value.Id, outcome.Value.InvoiceNumber, saveAsDraft);
    }

    private sealed record GeneratedOccurrence(Guid Id, string InvoiceNumber, bool SaveAsDraft);
}
