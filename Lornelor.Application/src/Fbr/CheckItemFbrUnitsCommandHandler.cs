using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Asks FBR which unit each item's HS code goes with and says which items disagree, so nobody
/// enters the unit by hand. <c>Apply</c> puts FBR's unit on each item that FBR narrowed (and on
/// the original unit as the second unit when quantity two is on); anything FBR takes two or more
/// units for is left for a person to choose.
/// </summary>
public sealed class CheckItemFbrUnitsCommandHandler(
    IApplicationDbContext db,
    ISettingsService settings,
    IFbrHsUnits units,
    ICurrentUserService user)
    : IRequestHandler<CheckItemFbrUnitsCommand, Result<ItemFbrUnitsReport>>
{
    /// <summary>
    /// Just reporting needs no edit right; the permission is checked only when Apply will change
    /// items.
    /// </summary>
    public async Task<Result<ItemFbrUnitsReport>> Handle(CheckItemFbrUnitsCommand request, CancellationToken cancellationToken)
    {
        if (request.Apply)
        {
            var denial = PermissionGuard.Deny(user, "CanEditProduct", "change items");
            if (denial is not null)
            {
                return Result.Failure<ItemFbrUnitsReport>(denial);
            }
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return Result.Failure<ItemFbrUnitsReport>("No active company for this account. Please sign in again.");
        }

        // Only goods with an HS code are asked about; services are left out.
        var items = await db.Products
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && !p.IsService
                        && p.HsCode != null && p.HsCode != "")
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);

        // Under quantity two the FBR unit is read from the item together with its second unit.
        var qty2On = (await CompanyOptions.LoadAsync(db, companyId, cancellationToken)).Invoice.ShowQty2;

        var token = (await settings.GetAsync("Fbr.ApiToken", string.Empty, cancellationToken))?.Trim();

        // Normalize gives null for a malformed code, so such codes are never sent to FBR; Distinct
        // means items sharing a code cost one request.
        var codes = items.Select(p => FbrHsUnitRules.Normalize(p.HsCode)).OfType<string>().Distinct().ToList();
        var unknown = codes.Where(c => units.Known(c) is null).ToList();
        // When every code is already known the check runs without a token; only codes still to ask
        // need one.
        if (unknown.Count > 0 && string.IsNullOrWhiteSpace(token))
        {
            return Result.Failure<ItemFbrUnitsReport>(
                $"no FBR token is saved for this business, so FBR couldn't be asked about "
                + $"{unknown.Count} HS code(s). Paste your FBR token in Settings › FBR Settings, save, "
                + "and press Update FBR units again.");
        }

        // Ask FBR only about HS codes not known yet. Progress is told live so a big batch doesn't
        // look frozen. If two answers in a row fail, give up for now and check what we have.
        var refused = new HashSet<string>(StringComparer.Ordinal);
        // failuresInRow lives only in this loop and resets on every good answer. A lone refusal
        // doesn't stop the batch, but two in a row leave the rest of unknown unasked, and those
        // items show "Not checked with FBR yet".
        for (int failuresInRow = 0, i = 0; i < unknown.Count && !string.IsNullOrWhiteSpace(token); i++)
        {
            // This only shows while a background run is marked running; a direct call leaves no
            // trace. With 10 codes, 3 of them unknown, the first message reads "1 of 3 … (7
            // already …)".
            ItemFbrUnitsUpdates.Progress(
                companyId,
                $"Asking FBR about HS code {i + 1} of {unknown.Count} that no business has checked yet ({codes.Count - unknown.Count} already in LORNELOR's list)…");
            // The answer is only judged for success; the rows below read FBR's units through
            // units.Known.
            var answer = await units.GetAsync(unknown[i], token, cancellationToken);
            if (answer.IsSuccess)
            {
                failuresInRow = 0;
            }
            else
            {
                refused.Add(unknown[i]);
                if (++failuresInRow >= 2)
                {
                    break;
                }
            }
        }

        var rows = new List<ItemFbrUnitRow>();
        var wrong = 0;
        var fixedCount = 0;
        var notChecked = 0;
        var alreadyRight = 0;
        var who = user.UserId?.ToString() ?? "system";

        foreach (var item in items)
        {
            var code = FbrHsUnitRules.Normalize(item.HsCode);
            var itemUnit = FbrHsUnitRules.FbrUnitOf(item.UnitOfMeasure, item.SecondUnit, qty2On);
            var allowed = code is null ? null : units.Known(code);

            // A malformed code counts as wrong but is never fixed.
            if (code is null)
            {
                rows.Add(new ItemFbrUnitRow(
                    item.Id, item.Code, item.Name, item.HsCode, itemUnit, null, null, false,
                    "The HS code should have 8 digits, like 1006.3090."));
                wrong++;
                continue;
            }

            if (allowed is null)
            {
                notChecked++;
                rows.Add(new ItemFbrUnitRow(
                    item.Id, item.Code, item.Name, code, itemUnit, null, null, false,
                    refused.Contains(code)
                        ? $"FBR gave no units for HS code {code}: check the HS code is right (FBR's list, e.g. milk is 0401.xxxx)."
                        : "Not checked with FBR yet."));
                continue;
            }

            // An empty list from FBR means FBR doesn't fix a unit for the code, so whatever the
            // item uses is in line with FBR.
            if (FbrHsUnitRules.Accepts(allowed, itemUnit))
            {
                alreadyRight++;
                rows.Add(new ItemFbrUnitRow(
                    item.Id, item.Code, item.Name, code, itemUnit, allowed, null, false,
                    allowed.Count == 0
                        ? $"FBR has no fixed unit for HS code {code}: any unit goes. If that's unexpected, check the HS code."
                        : $"Already as per FBR ({FbrHsUnitRules.Say(allowed)})."));
                continue;
            }

            wrong++;
            if (allowed.Count > 1)
            {
                rows.Add(new ItemFbrUnitRow(
                    item.Id, item.Code, item.Name, code, itemUnit, allowed, null, false,
                    $"FBR takes {FbrHsUnitRules.Say(allowed)}: choose one on the item."));
                continue;
            }

            var unit = allowed[0];
            var entryHint = qty2On
                ? $"UOM (FBR) set to {unit}. Enter how many {unit} are in one "
                  + $"{FbrUnitsOfMeasure.ShortName(item.UnitOfMeasure)} on the item, or type QTY 2 on invoices."
                : $"Unit set to {unit} (for the accounts and FBR). Check its price is per {unit}.";

            // Without Apply the row carries the same hint as "Will be fixed", and the item is left
            // untouched.
            if (request.Apply)
            {
                FbrHsUnitRules.Give(item, unit, qty2On, who);
                fixedCount++;
            }

            rows.Add(new ItemFbrUnitRow(
                item.Id, item.Code, item.Name, code, itemUnit, allowed, unit, qty2On,
                request.Apply ? entryHint : $"Will be fixed: {entryHint}"));
        }

        // One save after the loop, so an exception midway stores none of the changes.
        if (request.Apply && fixedCount > 0)
        {
            await db.SaveChangesAsync(cancellationToken);
        }

        // Every item lands in exactly one of wrong, notChecked or alreadyRight, so they add up to
        // items.Count. Wrong also holds the fixed items: 8 wrong with 5 fixed leaves 3 for a
        // person.
        return Result.Success(new ItemFbrUnitsReport(rows, items.Count, wrong, fixedCount, notChecked, alreadyRight));
    }
}
