using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// An item's FBR unit brought in line with what FBR takes for its HS code.
/// A service, an item without a valid code, and a code FBR fixes no single
/// unit for are left alone.
/// </summary>
public static class FbrItemUnits
{
    /// <param name="mayAskFbr">
    /// Whether FBR may be asked for the code's units when no answer is on hand.
    /// </param>
    public static async Task CorrectAsync(Product item, IApplicationDbContext db, IFbrHsUnits? units, ISettingsService settings, string user, CancellationToken ct, bool mayAskFbr = true)
    {
        // Services and items without a valid code are never changed.
        if (units is null || item.IsService || FbrHsUnitRules.Normalize(item.HsCode) is not { } hs) return;
        var options = await Company.CompanyOptions.LoadAsync(db, item.CompanyId, ct);
        // Companies without FBR integration keep their units as entered.
        if (!options.Features.FbrIntegration) return;
        var qty2On = options.Invoice.ShowQty2;
        var known = units.Known(hs);
        Result<IReadOnlyList<string>>? asked = null;
        // FBR is asked only when nothing is known yet, and only if the caller allows it.
        if (known is null && mayAskFbr && settings is not null)
        {
            var token = (await settings.GetAsync("Fbr.ApiToken", string.Empty, ct))?.Trim();
            // Without an API token there is no lookup, and the item stays as it is.
            if (!string.IsNullOrWhiteSpace(token))
                if ((asked = await units.GetAsync(hs, token, ct)) is { IsSuccess: true })
                    known = asked.Value;
        }
        if (known is not { Count: 1 }) return;   // FBR fixes none, or wouldn't say which
        // Checks the unit the item actually sends under the company's second-quantity setting, not
        // just its unit of measure.
        if (!FbrHsUnitRules.Accepts(known, FbrHsUnitRules.FbrUnitOf(item.UnitOfMeasure, item.SecondUnit, qty2On)))
            FbrHsUnitRules.Give(item, known[0], qty2On, user);
    }
}
