/*
 * Sorts imported product rows into creations, updates and skips on an ImportPlan. BuildAsync first
 * loads each lookup it needs: the non-deleted products matching the rows' numbers, and the
 * non-deleted firms, generations, silos and carton types the rows reference. It then walks the
 * rows in order against those in-memory lookups. Validation failures and number conflicts are
 * added to the plan's errors and also counted as skipped.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Interfaces;

namespace Lornelor.Application.Features.Import;

internal sealed partial class ImportPlanner
{
    private readonly ILornelorDbContext _db;
    private readonly ImportValidator _validator;

    public ImportPlanner(ILornelorDbContext db, ImportValidator validator)
    {
        _db = db;
        _validator = validator;
    }

    public async Task BuildAsync(
        List<(int RowNumber, RowValues V)> rows,
        ImportPlan plan,
        CancellationToken ct)
    {
        var allNumbers = rows.Select(r => r.V.Number).ToList();
        var existing = await _db.Products
            .Where(p => allNumbers.Contains(p.Number) && !p.IsDeleted)
            .ToListAsync(ct);
        // ToDictionary throws if two non-deleted products share a number.
        var byNumber = existing.ToDictionary(p => p.Number);

        var firmNames = rows.Where(r => !string.IsNullOrEmpty(r.V.Firm))
            .Select(r => r.V.Firm!).Distinct().ToList();
        // The query is skipped when no row names a firm. Firms are then matched by name, and
        // unmatched names are left out of the map.
        var firmMap = firmNames.Count > 0
            ? (await _db.Firms.Where(f => firmNames.Contains(f.Name) && !f.IsDeleted)
                .Select(f => new { f.Id, f.Name }).ToListAsync(ct))
                .ToDictionary(x => x.Name!, x => x.Id)
            : new Dictionary<string, Guid>();

        var genNames = rows.Where(r => !string.IsNullOrEmpty(r.V.Generation))
            .Select(r => r.V.Generation!).Distinct().ToList();
        var genMap = genNames.Count > 0
            ? (await _db.Generations.Where(g => genNames.Contains(g.Name) && !g.IsDeleted)
                .Select(g => new { g.Id, g.Name }).ToListAsync(ct))
                .ToDictionary(x => x.Name!, x => x.Id)
            : new Dictionary<string, Guid>();

        // Silos and carton types are matched by id only, so just the found ids are kept as a set.
        var siloIds = rows.Where(r => r.V.Silo != null).Select(r => r.V.Silo!.Value).Distinct().ToList();
        var siloMap = siloIds.Count > 0
            ? (await _db.Silos.Where(s => siloIds.Contains(s.Id) && !s.IsDeleted)
                .Select(s => new { s.Id, s.Name }).ToListAsync(ct)).Select(x => x.Id).ToHashSet()
            : new HashSet<Guid>();

        var cartonIds = rows.Where(r => !string.IsNullOrEmpty(r.V.CartonType))
            .Select(r => r.V.CartonType!).Distinct().ToList();
        var cartonMap = cartonIds.Count > 0
            ? (await _db.CartonTypes.Where(c => cartonIds.Contains(c.Id) && !c.IsDeleted)
                .Select(c => new { c.Id, c.Name }).ToListAsync(ct)).Select(x => x.Id).ToHashSet()
            : new HashSet<string>();

        foreach (var (row, v) in rows)
        {
            // Only "1" creates and "2" updates. Any other value, including null, falls to the
            // default arm and skips the row without an error.
            var action = v.Yaziliscekmi switch
            {
                "1" => ImportAction.Create,
                "2" => ImportAction.Update,
                _ => ImportAction.Skip
            };

            if (action == ImportAction.Skip)
            {
                plan.Skipped++;
                continue;
            }

            // Runs for both creates and updates, before any existence check. A non-null result is
            // the error message.
            var valError = _validator.UpdatableCheck(v);
            if (valError != null)
            {
                plan.Errors.Add(new(row, valError));
                plan.Skipped++;
                continue;
            }

            if (action == ImportAction.Update)
            {
                // An update needs a non-deleted product with the same number.
                if (!byNumber.TryGetValue(v.Number, out var existingProduct))
                {
                    plan.Errors.Add(new(row, $"Numara bulunamadı: {v.Number}"));
                    plan.Skipped++;
                    continue;
                }

                var overwrite = _validator.ValidOverwritable(v);
                var hasNewFirm = !string.IsNullOrEmpty(v.Firm) && firmMap.TryGetValue(v.Firm, out var fid);
                var hasNewGen = !string.IsNullOrEmpty(v.Generation) && genMap.TryGetValue(v.Generation, out var gid);
                var hasNewSilo = v.Silo != null && siloMap.Contains(v.Silo.Value);
                // New stock counts only when it is higher, so 5 against an existing 3 qualifies,
                // while 3 or 2 does not.
                var hasNewStock = v.Stock != null && v.Stock > existingProduct.Stock;

                // A row with no qualifying change is skipped silently. Queued updates carry the
                // raw row values, not the resolved ids.
                if (overwrite || hasNewFirm || hasNewGen || hasNewSilo || hasNewStock)
                    plan.ToUpdate.Add(new(existingProduct.Id, v));
                else
                    plan.Skipped++;
            }
            else
            {
                // A create is rejected when a non-deleted product already has this number.
                if (byNumber.ContainsKey(v.Number))
                {
                    plan.Errors.Add(new(row, $"Numara zaten var: {v.Number}"));
                    plan.Skipped++;
                    continue;
                }

                // Names or ids that match nothing resolve to null instead of an error. For
                // example, a firm name missing from firmMap still creates the product, with no
                // firm id.
                var resolvedFirmId = !string.IsNullOrEmpty(v.Firm) && firmMap.TryGetValue(v.Firm, out var fid) ? (Guid?)fid : null;
                var resolvedGenId = !string.IsNullOrEmpty(v.Generation) && genMap.TryGetValue(v.Generation, out var gid) ? (Guid?)gid : null;
                var resolvedSiloId = v.Silo != null && siloMap.Contains(v.Silo.Value) ? v.Silo : null;
                var resolvedCartonId = !string.IsNullOrEmpty(v.CartonType) && cartonMap.Contains(v.CartonType) ? v.CartonType : null;

                plan.ToCreate.Add(new(v, resolvedFirmId, resolvedGenId, resolvedSiloId, resolvedCartonId));
            }
        }
    }
}
