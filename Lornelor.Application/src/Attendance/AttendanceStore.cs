using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Shared helpers for the attendance store. Receives raw device punches,
/// dedupes against what is already saved, and persists the new ones.
/// </summary>
internal static class AttendanceStore
{
    /// <summary>
    /// The canonical Overtime pay item. We prefer the fixed Id and fall
    /// back to a case-insensitive name match.
    /// </summary>
    public static readonly Guid OvertimeItemId = new("6a1d0c55-0b6e-4f0e-9f3e-000000000105");

    /// <summary>
    /// The fixed Id wins over the name match; null if neither is an active allowance.
    /// </summary>
    public static PayItem? OvertimeItem(IReadOnlyList<PayItem> items) =>
        items.FirstOrDefault(i => i.Id == OvertimeItemId && i.IsActive && i.IsAllowance)
        ?? items.FirstOrDefault(i => i.IsActive && i.IsAllowance &&
            string.Equals(i.Name.Trim(), "Overtime", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Saves new punches to the store. Duplicates (same employee + same device
    /// timestamp) are skipped so overlapping pulls are harmless.
    /// </summary>
    public static async Task<PunchesSaved> SaveAsync(
        IApplicationDbContext db, Guid companyId, IEnumerable<MachinePunch> punches,
        string source, string? deviceId, string? userId, CancellationToken ct)
    {
        // Normalise to whole seconds so sub-second noise does not defeat deduplication.
        var incoming = punches
            .Where(p => !string.IsNullOrWhiteSpace(p.UserId) && p.Time.Year >= 2000)
            .Select(p => new MachinePunch(p.UserId.Trim(),
                new DateTime(p.Time.Year, p.Time.Month, p.Time.Day, p.Time.Hour, p.Time.Minute, p.Time.Second)))
            .Distinct()
            .ToList();
        // An empty batch returns a null range and never queries the store.
        if (incoming.Count == 0) return new PunchesSaved(0, 0, null, null);

        // The batch's earliest and latest times bound the lookup, so only saved punches that could
        // match are loaded; both ends are inclusive.
        var from = incoming.Min(p => p.Time);
        var to = incoming.Max(p => p.Time);

        // Soft-deleted punches are excluded, so a punch matching only a deleted row is saved
        // again.
        var existing = await db.AttendancePunches.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.PunchTime >= from && p.PunchTime <= to)
            .Select(p => new { p.MachineUserId, p.PunchTime })
            .ToListAsync(ct);
        var have = existing.Select(p => (p.MachineUserId, p.PunchTime)).ToHashSet();

        var added = 0;
        foreach (var p in incoming.Where(p => !have.Contains((p.UserId, p.Time))))
        {
            db.AttendancePunches.Add(new AttendancePunch(companyId, p.UserId, p.Time, source, deviceId, userId));
            added++;
        }
        if (added > 0) await db.SaveChangesAsync(userId, ct);
        // Skipped counts punches already saved: 5 incoming with 3 new gives PunchesSaved(3, 2,
        // from, to).
        return new PunchesSaved(added, incoming.Count - added, from, to);
    }
}
