// Stand-in for FBR's HS-code units lookup (gw.fbr.gov.pk, v2/HS_UOM). GetAsync asks the FBR
// stand-in's table which units a code takes and keeps the answer; Known, All and Info give the codes
// already asked about (FbrStandInTable's state file), as LORNELOR's own list of checked codes.
using Lornelor.Application.Common;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Stubs;

public sealed class FbrHsUnitsStandIn(FbrStandInTable table) : IFbrHsUnits
{
    public IReadOnlyList<string> Known(string hsCode)
    {
        var hs = FbrHsUnitRules.Normalize(hsCode);
        // Null (not an empty list) when the code hasn't been asked about yet.
        return table.HsCodes().FirstOrDefault(h => h.HsCode == hs)?.Units!;
    }

    public Task<Result<IReadOnlyList<string>>> GetAsync(string hsCode, string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Task.FromResult(Result.Failure<IReadOnlyList<string>>("FBR answered 401: the token was refused."));
        if (FbrHsUnitRules.Normalize(hsCode) is not { } hs)
            return Task.FromResult(Result.Failure<IReadOnlyList<string>>("An HS code has 8 digits, like 1006.3090."));

        var now = DateTime.Now;
        table.CountLookup(now);
        // FBR knows the code only when its item list names it; a known code with no unit rows takes any unit.
        var named = table.Reference("v1/itemdesccode")?.OfType<System.Text.Json.Nodes.JsonObject>()
            .Any(r => r.Any(p => p.Key.Contains("hs", StringComparison.OrdinalIgnoreCase)
                                 && FbrStandInTable.Key(p.Value?.ToString()) == FbrStandInTable.Key(hs))) == true;
        if (!named)
            return Task.FromResult(Result.Failure<IReadOnlyList<string>>($"FBR doesn't list HS code {hs}."));

        IReadOnlyList<string> units = (table.Reference($"v2/HS_UOM?hs_code={hs}&annexure_id=3") ?? [])
            .Select(r => r?["description"]?.ToString().Trim() ?? "")
            .Where(u => u.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        table.Remember(hs, units, now);
        return Task.FromResult(Result.Success(units));
    }

    public FbrHsUnitsInfo Info
    {
        get
        {
            var codes = table.HsCodes();
            var (today, last) = table.Lookups(DateTime.Now);
            return new FbrHsUnitsInfo(codes.Count, codes.Count(c => c.Units.Count >= 2), today, last, null);
        }
    }

    public IReadOnlyList<FbrHsUnitsRow> All() =>
        table.HsCodes().OrderBy(h => h.HsCode, StringComparer.Ordinal)
            .Select(h => new FbrHsUnitsRow(h.HsCode, h.Units, h.CheckedOn)).ToList();
}
