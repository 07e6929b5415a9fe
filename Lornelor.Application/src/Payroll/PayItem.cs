using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Which way an item moves the pay.</summary>
public enum PayItemKind { Allowance = 1, Deduction = 2 }

/// <summary>A pay component a company adds on top of basic + fixed subsidies — e.g. "Bonus",
/// "Tiffin", "School Fee", "Loan Repayment". Company-defined, carried on each payslip/ledger as
/// its own line, so any number of items coexist and never collide. Typed on read — never raw JSON.</summary>
public sealed record PayItem
{
    /// <summary>
    /// Fresh id per instance unless one is supplied; stored JSON lacking an Id gets a new random
    /// one on every read, so nothing can match it afterwards.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public PayItemKind Kind { get; init; }
    /// <summary>Folds into the taxable-estimate base (on top of basic + fixed allowances)?</summary>
    public bool AffectsTax { get; init; } = true;
    /// <summary>The grade account a slip's amount for this item is coded against — so payday DR'ing each line
    /// into its own account produces the final journal. Blank → falls back to the run's ledger code.</summary>
    public string? AccountCode { get; init; }
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Derived from Kind and kept out of the JSON, so only Kind is persisted.
    /// </summary>
    [JsonIgnore] public bool IsAllowance => Kind == PayItemKind.Allowance;
    [JsonIgnore] public bool IsDeduction => Kind == PayItemKind.Deduction;
}

/// <summary>One employee's standing amount for one item — the JSON on <c>Employee.ExtraPayItemsJson</c>.</summary>
public sealed record EmployeePayItem(Guid ItemId, decimal Amount);

/// <summary>One part of a run or payslip — immutable once stamped (confirm/process would produce different
/// amounts if these were looked up live). Carries a snapshot of the item's definition, not just its name.</summary>
public sealed record PayLine(
    Guid ItemId, string Name, PayItemKind Kind, bool AffectsTax, string AccountCode, decimal Amount)
{
    [JsonIgnore] public bool IsAllowance => Kind == PayItemKind.Allowance;
}

/// <summary>The company's catalogue of extra components (from <see cref="PayrollOptions.Items"/>) and the
/// JSON helpers for the two dynamic columns — per-employee standing amounts and per-run/payslip lines.</summary>
public static class PayItems
{
    /// <summary>The one built-in default the charts themselves depend on: <c>DeductUnpaidLeave</c> falls back to
    /// this exact id when the company's catalogue doesn't carry one. Always merged into <see cref="Of"/> even if a
    /// company somehow saved a catalogue without it — the unpaid-cut chart would otherwise go silent.</summary>
    public static readonly Guid UnpaidLeaveId = new("6a1d0c55-0b6e-4f0e-9f3e-000000000001");

    /// <summary>The advance/loan chart's two purpose-specific deductions — kept apart (unlike the generic
    /// catch-all pool below) so the per-employee chart can show recovery and instalment as separate lines and
    /// run the cap check once across both. Company-editable like any other item (rename/reprice/recode).</summary>
    public static readonly Guid AdvanceRecoveryId = new("6a1d0c55-0b6e-4f0e-9f3e-000000000201");
    public static readonly Guid LoanInstalmentId = new("6a1d0c55-0b6e-4f0e-9f3e-000000000202");

    /// <summary>
    /// Defaults carry fixed ids so standing amounts and stamped lines saved against them still
    /// match on every later read; generating ids here would orphan stored data.
    /// </summary>
    public static IReadOnlyList<PayItem> Defaults { get; } =
    [
        // Allowances.
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000101"), Name = "House Rent Allowance", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000102"), Name = "Conveyance Allowance", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000103"), Name = "Medical Allowance", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000104"), Name = "Utilities Allowance", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000105"), Name = "Overtime", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000106"), Name = "Bonus", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000107"), Name = "Commission / Incentive", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000108"), Name = "Arrears", Kind = PayItemKind.Allowance },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000109"), Name = "Other Allowance", Kind = PayItemKind.Allowance },
        // Deductions — advance recovery and loan instalment sit taxable-neutral, and both code to 1105002
        // so the payday journal needs no new account; a company wanting them broken out can
        // recode either item to its own grade account.
        new PayItem { Id = AdvanceRecoveryId, Name = "Advance Recovery", Kind = PayItemKind.Deduction, AffectsTax = false, AccountCode = "1105002" },
        new PayItem { Id = LoanInstalmentId, Name = "Loan Instalment", Kind = PayItemKind.Deduction, AffectsTax = false, AccountCode = "1105002" },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000203"), Name = "Provident Fund", Kind = PayItemKind.Deduction, AffectsTax = false },
        new PayItem { Id = UnpaidLeaveId, Name = "Unpaid Leave", Kind = PayItemKind.Deduction, AffectsTax = true },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000204"), Name = "Late Coming / Fine", Kind = PayItemKind.Deduction, AffectsTax = true },
        new PayItem { Id = new("6a1d0c55-0b6e-4f0e-9f3e-000000000205"), Name = "Other Deduction", Kind = PayItemKind.Deduction, AffectsTax = false },
    ];

    /// <summary>
    /// One shared instance with default, case-sensitive property names for both columns, so
    /// renaming a record property stops old JSON from binding to it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>The company's catalogue, falling back to the defaults when none customised it — which also gives
    /// every existing/seeded company the common allowances/deductions automatically, no data migration. Always
    /// carries <see cref="UnpaidLeaveId"/> even against a saved catalogue that predates it (get-or-default merge):
    /// the unpaid-leave cut can't fall silent on a stale row.</summary>
    public static IReadOnlyList<PayItem> Of(PayrollOptions options)
    {
        // A saved list replaces the defaults rather than merging with them. A company that saved
        // three items sees only those three, plus Unpaid Leave. The list is a copy, so the Add
        // below never touches the options or Defaults.
        List<PayItem> items = options.Items is { Count: > 0 } saved ? [.. saved] : [.. Defaults];
        // Example: a saved list of Bonus and Tiffin comes back as three items, with Unpaid Leave
        // appended last. The match is by id only, so a renamed unpaid-leave item stays as saved.
        if (items.All(i => i.Id != UnpaidLeaveId)) items.Add(Defaults.First(i => i.Id == UnpaidLeaveId));
        return items;
    }

    public static IReadOnlyList<EmployeePayItem> ParseStanding(string? json)
    {
        // Blank, malformed or literal-null JSON all read as no standing amounts rather than
        // failing the caller.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<EmployeePayItem>>(json, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    public static string? StandingJson(IEnumerable<EmployeePayItem>? items)
    {
        // Zero and negative amounts are dropped. When nothing is left, the column gets null
        // instead of an empty array, so clearing every amount empties it.
        var usable = (items ?? []).Where(i => i.Amount > 0).ToList();
        return usable.Count == 0 ? null : JsonSerializer.Serialize(usable, Json);
    }

    public static IReadOnlyList<PayLine> ParseLines(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<PayLine>>(json, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    public static string? LinesJson(IEnumerable<PayLine> lines)
    {
        // Same rule as the standing amounts: only positive amounts are stamped, and no lines at
        // all leaves the column null.
        var usable = lines.Where(l => l.Amount > 0).ToList();
        return usable.Count == 0 ? null : JsonSerializer.Serialize(usable, Json);
    }

    /// <summary>A payslip/run line for one item at one amount — snapshotting the item definition.</summary>
    public static PayLine Line(PayItem item, decimal amount) =>
        new(item.Id, item.Name, item.Kind, item.AffectsTax, item.AccountCode, amount);
}
