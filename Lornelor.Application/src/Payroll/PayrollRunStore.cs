using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Reads and writes payroll-run lines as JSON, and turns a run into
/// the figures it reports. Shared by every place a run is read or
/// changed so the numbers cannot drift between screens.
///
/// The option in force is always the company's current setting,
/// never copied into the pay line.
/// </summary>
internal static class PayrollRunStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static List<PayrollLine> Parse(string? json)
    {
        // Null, empty or whitespace JSON means a run with no lines, not an error.
        if (string.IsNullOrWhiteSpace(json))
            return new List<PayrollLine>();

        try
        {
            return JsonSerializer.Deserialize<List<PayrollLine>>(json, Json)
                   ?? new List<PayrollLine>();
        }
        catch (JsonException)
        {
            // Malformed JSON also reads as no lines, so a damaged run opens empty instead of
            // failing the request.
            return new List<PayrollLine>();
        }
    }

    public static string ToJson(IEnumerable<PayrollLine> lines) =>
        JsonSerializer.Serialize(lines.ToList(), Json);

    /// <summary>
    /// Works out the whole run. Any pay from earlier months is looked
    /// up first, so the tax is worked out on the amount already paid
    /// this year as well as the amount being paid now.
    /// </summary>
    public static async Task<List<PayrollLine>> WorkAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateTime month,
        IReadOnlyList<PayrollLineInput> inputs,
        CancellationToken ct)
    {
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        var payroll = options.Payroll;
        var items = PayItems.Of(payroll);

        // Duplicate employee ids are collapsed so each employee is fetched once.
        var ids = inputs.Select(i => i.EmployeeId).Distinct().ToList();
        // Only live employees of this company are kept. Inputs naming anyone else are dropped
        // below rather than reported.
        var employees = await db.Employees
            .AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted && ids.Contains(e.Id))
            .ToListAsync(ct);

        // History is loaded for the found employees before any line is worked, so the tax counts
        // this year's earlier pay.
        var history = await PayrollHistory.LoadAsync(db, companyId, employees, month, ct);

        var byId = employees.ToDictionary(e => e.Id);
        // DistinctBy keeps the first input for each employee and ignores later duplicates. Output
        // follows the input order.
        return inputs
            .DistinctBy(i => i.EmployeeId)
            .Where(i => byId.ContainsKey(i.EmployeeId))
            .Select(i => PayrollCalculator.Work(byId[i.EmployeeId], i, history[i.EmployeeId],
                                                 items, payroll, SalaryTax.CurrentSlabs, month))
            .ToList();
    }

    /// <summary>Turns a stored run into the screen version of it.</summary>
    public static async Task<PayrollRunDto> ToDtoAsync(
        IApplicationDbContext db,
        PayrollRun run,
        IReadOnlyList<PayrollLine> lines,
        CancellationToken ct)
    {
        // If the id is unset or no account matches it, the label falls back to the Salaries
        // Payable text below.
        string? paid = run.PaidFromAccountId is Guid id
            ? await db.ChartOfAccounts
                  .AsNoTracking()
                  .Where(a => a.Id == id)
                  .Select(a => a.Code + " " + a.Name)
                  .FirstOrDefaultAsync(ct)
            : null;

        return new PayrollRunDto(
            run.Id, run.Number, run.Month, run.PaymentDate, run.Status,
            run.PaidFromAccountId, paid ?? "Not paid yet (Salaries Payable)", run.Notes, lines, run.JournalEntryId);
    }

    /// <summary>
    /// Puts a run's totals and lines together in one place, so every
    /// route that writes a run records them the same way.
    ///
    /// The counts and totals are stored on the run, not recomputed on
    /// each page load, so a list of runs stays fast and shows what was
    /// worked out when the run was saved. Negative gross or net
    /// amounts count as nothing in the totals.
    /// </summary>
    public static void Store(
        PayrollRun run,
        DateTime paymentDate,
        Guid? paidFrom,
        string? notes,
        IReadOnlyList<PayrollLine> lines,
        string                     userId)
        => run.Update(
            paymentDate,
            paidFrom,
            notes,
            ToJson(lines),
            lines.Count(l => l.GrossPay > 0),
            lines.Sum(l => Math.Max(0, l.GrossPay)),
            lines.Sum(l => Math.Max(0, l.Net)),
            userId);
}
