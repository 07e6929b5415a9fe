using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Fbr;
using MediatR;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Saves the chosen rows of an upload, in run order and then file order. A
/// row that fails is reported and the rest carry on. Sheets that import all
/// or nothing (bills and invoices) are the exception: they are saved together
/// or not at all, and nothing is written when the check found errors.
/// </summary>
public sealed class RunImportCommandHandler
    : IRequestHandler<RunImportCommand, Result<ImportRunResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ISender _sender;
    private readonly IDateTimeProvider _dateTime;
    private readonly IReadOnlyList<IOutOfPeriodConfirmation> _confirmations;
    private readonly IBuyerTaxCheck _buyerTax;
    private readonly IFbrHsUnits _hsUnits;

    public RunImportCommandHandler(
        IApplicationDbContext context,
        ISender sender,
        IDateTimeProvider dateTime,
        IEnumerable<IOutOfPeriodConfirmation>? confirmations = null,
        IBuyerTaxCheck? buyerTax = null,
        IFbrHsUnits? hsUnits = null)
    {
        _buyerTax = buyerTax!;
        _hsUnits = hsUnits!;
        _context = context;
        _sender = sender;
        _dateTime = dateTime;
        // With no handlers registered, the period question is skipped and rows save without it.
        _confirmations = confirmations?.ToList() ?? new List<IOutOfPeriodConfirmation>();
    }

    public async Task<Result<ImportRunResult>> Handle(
        RunImportCommand request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ImportRunResult>();

        // A run needs a sheet with its headers and rows.
        if (request.Sheet?.Headers is null || request.Sheet.Rows is null)
            return Result.Failure<ImportRunResult>("Choose a sheet to import.");

        var planner = new ImportPlanner(
            _context, companyId, request.Kind, request.Existing, _buyerTax, _hsUnits);
        var plan = await planner.PlanAsync(request.Sheet, cancellationToken);
        if (plan.SheetProblems.Count > 0)
            return Result.Failure<ImportRunResult>(string.Join(" ", plan.SheetProblems));

        if (plan.AllOrNothing(request.Kind) && plan.Rows.Any(r => r.Status == ImportRowStatus.Error))
        {
            return Result.Failure<ImportRunResult>(
                "Nothing imported: some rows have errors. Fix them in the file and "
                + "upload it again.");
        }

        // Only the date part is kept; it stands in for rows that have no posting date.
        var asOf = request.AsOf.Date;
        // Rows without a Run delegate are left out even when New or Update. A lower Order runs
        // first, and row number breaks ties.
        var todo = plan.Rows
            .Where(r => r.Status is ImportRowStatus.New or ImportRowStatus.Update
                && r.Run is not null)
            .OrderBy(r => r.Order)
            .ThenBy(r => r.RowNumber)
            .ToList();

        // Rows that look like vouchers already saved are asked about once,
        // before anything is written.
        var lookAlikes = todo.Where(r => r.LookAlike is not null).ToList();
        if (lookAlikes.Count > 0 && !request.LookAlikesConfirmed)
        {
            // This throws rather than returning a failure, so the caller must resend the request
            // with LookAlikesConfirmed set; nothing has been written at this point.
            throw new ConfirmationRequiredException(
                "import-look-alikes",
                "Already in LORNELOR?",
                LookAlikeQuestion(lookAlikes));
        }

        // The accounting period is asked about once for the whole file, with
        // the earliest date outside it; the saves below then run inside the
        // out-of-period bypass.
        if (todo.Any(r => r.Posts) && _confirmations.Count > 0 && !request.PeriodConfirmed)
        {
            // The period is looked up for today's local date, not for the as-of date.
            var (start, end) = await AccountingPeriod.CurrentAsync(
                _context, companyId, _dateTime.LocalNow.Date, cancellationToken);
            // Rows without a posting date are checked on the as-of date. Distinct and Order make
            // the first entry the earliest: with a March to December period, dates 3 Jan and 28
            // Feb ask only about 3 Jan.
            var outside = todo.Where(r => r.Posts)
                .Select(r => (r.PostingDate ?? asOf).Date)
                .Where(d => d < start || d > end)
                .Distinct()
                .Order()
                .ToList();
            if (outside.Count > 0)
            {
                // Every registered handler must allow the date, and the first refusal ends the run
                // before any write.
                foreach (var handler in _confirmations)
                {
                    if (!await handler.AllowAsync(outside[0], start, end, cancellationToken))
                    {
                        return Result.Failure<ImportRunResult>(
                            $"Nothing imported. {outside[0]:dd MMM yyyy} is outside the "
                            + $"accounting period ({start:dd MMM yyyy} – {end:dd MMM yyyy}).");
                    }
                }
            }
        }

        var failed = new List<ImportRowResult>();
        var (added, updated) = (0, 0);

        if (plan.AllOrNothing(request.Kind))
        {
            // The whole sheet commits or none of it does: one transaction, and
            // the first row that will not save rolls everything back. The
            // bypass is entered inside the delegate.
            var context = new ImportRunContext(_sender, _context, companyId, asOf, CancellationToken.None);
            (added, var firstError) = await _context.AllOrNothingAsync(async () =>
            {
                var made = 0;
                // This context and the transaction use CancellationToken.None, so once started the
                // run is not cancelled part-way through.
                using (OutOfPeriod.Allow())
                {
                    foreach (var row in todo)
                    {
                        ImportJobs.Report(companyId, made, todo.Count);
                        string? problem;
                        try
                        {
                            problem = await row.Run!(context);
                        }
                        catch (Exception e)
                        {
                            // The innermost exception's message is reported.
                            problem = e.GetBaseException().Message;
                        }

                        // Added is returned as 0 because the rollback undoes the rows counted so
                        // far.
                        if (problem is not null)
                            return (0, new ImportRowResult(
                                row.RowNumber, row.Name, ImportRowStatus.Error, problem, null));
                        made++;
                    }
                }
                // A null second item is what lets the transaction commit; an earlier return with
                // an error rolls back every row already run.
                return (made, null);
            }, o => o.Item2 is null, CancellationToken.None);

            if (firstError is not null)
            {
                return Result.Failure<ImportRunResult>(
                    $"Nothing imported: row {firstError.RowNumber} ({firstError.Name}) "
                    + $"couldn't be saved: {firstError.Message} "
                    + $"The {(request.Kind == ImportKind.PurchaseInvoices ? "bills" : "invoices")} "
                    + "are saved all together or not at all, so fix it in the file and "
                    + "upload it again.");
            }

            ImportJobs.Saved(companyId, plan.Rows
                .Where(r => r.Status is ImportRowStatus.New or ImportRowStatus.Update)
                .Select(r => r.RowNumber));
            // Follow-up writes run after the commit, outside its transaction;
            // one that fails is reported without undoing the saved rows.
            foreach (var row in todo.Where(r => r.AfterSave is not null))
            {
                string? problem;
                try
                {
                    // These follow-up writes also use the context built with
                    // CancellationToken.None.
                    problem = await row.AfterSave!(context);
                }
                catch (Exception e)
                {
                    problem = e.GetBaseException().Message;
                }
                if (problem is not null)
                    failed.Add(new ImportRowResult(row.RowNumber, row.Name, ImportRowStatus.Error, problem, row.Group));
            }
        }
        else
        {
            // Independent rows save in run order; a row that fails is
            // reported and the rest carry on.
            var context = new ImportRunContext(_sender, _context, companyId, asOf, cancellationToken);
            using (OutOfPeriod.Allow())
            {
                foreach (var row in todo)
                {
                    // Done so far counts saved, updated and failed rows alike.
                    ImportJobs.Report(companyId, added + updated + failed.Count, todo.Count);
                    string? problem;
                    try
                    {
                        // Cancellation also lands in the catch, so it is reported as this row's
                        // failure and the loop goes on.
                        problem = await row.Run!(context);
                    }
                    catch (Exception e)
                    {
                        problem = e.GetBaseException().Message;
                    }

                    if (problem is null)
                    {
                        // A saved row of a group marks the whole group as saved.
                        if (row.Status == ImportRowStatus.Update) updated++; else added++;
                        ImportJobs.Saved(
                            companyId,
                            row.Group is not null
                                ? plan.Rows.Where(r => r.Group == row.Group).Select(r => r.RowNumber)
                                : [row.RowNumber]);
                    }
                    else
                    {
                        failed.Add(new ImportRowResult(
                            row.RowNumber, row.Name, ImportRowStatus.Error, problem, row.Group));
                    }
                }
            }
        }

        if (plan.Stamps.Count > 0)
            await StampAsync(plan.Stamps, cancellationToken);

        var skipped = plan.Rows.Count(r => r.Status == ImportRowStatus.Skip);
        var failedChecked = plan.Rows.Where(r => r.Status == ImportRowStatus.Error).ToList();
        var failedGroups = failed.Select(f => f.Group).Where(g => g is not null)
            .ToHashSet()!;

        // Counts New rows that belong to a group whose rows had no failure in this run.
        var unsignedCount = plan.Rows.Count(r => r.Group is not null
            && r.Status == ImportRowStatus.New && !failedGroups.Contains(r.Group));
        // Counts distinct groups among rows the check marked as errors; rows without a group are
        // not counted.
        var unsignedAccounts = failedChecked.Select(r => r.Group).Where(g => g is not null).Distinct().Count();

        return Result.Success(new ImportRunResult(
            added, updated, skipped, failed, failedChecked.Count,
            unsignedCount, unsignedAccounts));
    }

    /// <summary>
    /// One question for the whole upload: up to a dozen lines show what looks
    /// twice, and the rest fold into a count so the dialog stays readable.
    /// </summary>
    internal static string LookAlikeQuestion(IReadOnlyList<PlannedRow> rows)
    {
        // Rows are listed by row number and only the first 12 are shown; 15 look-alikes show 12
        // lines and "… and 3 more."
        var shown = rows.OrderBy(r => r.RowNumber).Take(12)
            .Select(r => $"• Row {r.RowNumber}: {r.LookAlike}");
        return (rows.Count == 1 ? "1 voucher" : $"{rows.Count} vouchers")
            + " of this file look" + (rows.Count == 1 ? "s" : "")
            + " like vouchers already in LORNELOR, perhaps imported before from the "
            + "same file (same type, date and total):\n\n"
            + string.Join("\n", shown) + (rows.Count > 12 ? $"\n… and {rows.Count - 12} more." : "")
            + "\n\nNothing has been saved yet. Import them anyway? Choose Not now to "
            + "check them first (to import only the rest, take those rows out of "
            + "the file and upload it again).";
    }

    /// <summary>
    /// Marks the saved vouchers that have no import key yet with theirs. Runs
    /// after the saves and is best-effort: a failure here must not fail an
    /// import that already saved.
    /// </summary>
    private async Task StampAsync(
        Dictionary<Guid, string> stamps, CancellationToken ct)
    {
        // Any failure other than cancellation is swallowed here; cancellation still propagates to
        // the caller.
        try
        {
            // The keys are copied into a list so Contains can be translated into the database
            // query.
            var ids = stamps.Keys.ToList();
            var vouchers = await _context.Vouchers
                .Where(v => ids.Contains(v.Id) && v.ImportKey == null)
                .ToListAsync(ct);
            // The voucher's own ModifiedBy is passed back, so stamping keeps the recorded last
            // modifier.
            foreach (var v in vouchers) v.MarkImported(stamps[v.Id], v.ModifiedBy);
            // SaveChanges is skipped when no voucher matched.
            if (vouchers.Count > 0) await _context.SaveChangesAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }
    }
}

/// <summary>What a row's save needs: the sender, the database, the company,
/// the as-of date and the cancellation token.</summary>
internal sealed record ImportRunContext(
    ISender Sender, IApplicationDbContext Db, Guid CompanyId, DateTime AsOf,
    CancellationToken Ct)
{
    /// <summary>Groups created during the run, by key.</summary>
    public Dictionary<string, Guid> NewGroups { get; } = new();
}

/// <summary>One row of a prepared upload: how the check saw it, and what the
/// run does with it.</summary>
internal sealed class PlannedRow
{
    public required int RowNumber { get; init; }
    public required string Name { get; init; }
    /// <summary>Checked prose (errors, notes) and some no-change reasons.</summary>
    public string Message { get; set; } = string.Empty;
    public ImportRowStatus Status { get; set; }
    /// <summary>Writes the row; returns a failure, or null on success.</summary>
    public Func<ImportRunContext, Task<string?>>? Run { get; set; }
    /// <summary>Whether the row posts, so its date is checked against the
    /// accounting period.</summary>
    public bool Posts { get; set; }
    public DateTime? PostingDate { get; set; }
    /// <summary>
    /// Rows that keep the default 1000 run after any row given a lower order.
    /// </summary>
    public int Order { get; set; } = 1000;
    public string? Group { get; init; }
    /// <summary>Why this row looks like something already in LORNELOR; null when it
    /// doesn't.</summary>
    public string? LookAlike { get; set; }
    public Func<ImportRunContext, Task<string?>>? AfterSave { get; set; }
}

/// <summary>
/// A prepared upload, held between the two runs: the check (everything read
/// and validated, rows already decided) and the run (the rows the user kept).
/// </summary>
internal sealed class ImportPlan
{
    public bool AllOrNothing(ImportKind kind) => ImportLayouts.IsAllOrNothing(kind);

    /// <summary>
    /// The check lists rows by row number, whereas the run orders by Order first.
    /// </summary>
    public ImportCheckResult ToCheck(ImportKind kind) => new(
        kind,
        Rows.OrderBy(r => r.RowNumber)
            .Select(r => new ImportRowResult(
                r.RowNumber, r.Name, r.Status, r.Message, r.Group))
            .ToList(),
        SheetProblems,
        TaxChanges);

    public List<string> SheetProblems { get; } = new();
    public List<PlannedRow> Rows { get; } = new();
    public List<string> TaxChanges { get; } = new();

    /// <summary>Saved vouchers and the import key each one is marked with
    /// after a run.</summary>
    public Dictionary<Guid, string> Stamps { get; } = new();
}

/// <summary>A row's cells by column key, for tidying before rows are read.</summary>
internal sealed class RowValues
{
    private IReadOnlyDictionary<string, string> _c;
    public RowValues(IReadOnlyDictionary<string, string> cells) => _c = cells;

    /// <summary>
    /// A missing column reads as an empty string, so Has and OrNull treat missing and empty cells
    /// the same way.
    /// </summary>
    public string Get(string key) => _c.TryGetValue(key, out var v) ? v : string.Empty;
    public bool Has(string key) => Get(key).Length > 0;

    public string? OrNull(string key) => Has(key) ? Get(key) : null;

    /// <summary>
    /// A row with no cells at all also counts as empty.
    /// </summary>
    public bool IsEmpty => _c.Values.All(v => v.Length == 0);
}
