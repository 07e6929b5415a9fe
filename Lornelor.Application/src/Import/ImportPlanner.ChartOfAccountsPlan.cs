/*
 * Plans a chart-of-accounts import by loading the company's non-deleted chart entries once, then
 * reading the file twice: first to gather every group row, then to check each row and add one plan
 * row for it. The group map is kept in the fileGroups field and filled before any row is checked,
 * so a row can name a parent group that appears later in the file. A row with errors stops at its
 * error entry. Any other row becomes a skip, an update or a new entry, and carries a deferred
 * action that calls UpdateChartAsync or ApplyChartAsync when the plan is run.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Plans an import of the chart of accounts: checks each row against the rules and
/// the chart, and says what is new, what is updated, what is already there, and what
/// is wrong.
/// </summary>
internal sealed partial class ImportPlanner
{
    private async Task BuildAsync(List<(int Number, RowValues Cells)> rows, ImportPlan plan, CancellationToken ct)
    {
        // The projection is read without tracking, and every later lookup searches this in-memory
        // list, so entries this plan will create are never in it.
        var existing = await _db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == _companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.IsGroup, a.IsSystemAccount, a.AccountType, a.ParentAccountId, a.Alias, a.IsActive })
            .ToListAsync(ct);

        // The groups in the file, before checking a row, so a parent can be named in the
        // same file however they order it.
        fileGroups = new Dictionary<string, (int Row, string Name, string Under)>();
        var fileCodes = new Dictionary<int, string>();   // code of a row that declares one
        foreach (var (number, cells) in rows)
        {
            if (!IsGroupCell(cells.Get("kind"))) continue;
            // A group can be found by its name or by its code. TryAdd keeps the first row for a
            // key, so a later group with the same name or code does not replace it.
            foreach (var key in new[] { Key(cells.Get("name")), Key(cells.Get("code")) }.Where(k => k.Length > 0))
                fileGroups.TryAdd(key, (number, cells.Get("name"), cells.Get("under")));
            // Keyed by row number, so the parent description can show the code of a parent group
            // that is only in the file.
            if (cells.Has("code")) fileCodes[number] = cells.Get("code");
        }

        // For each row: the names and codes already seen in the file, so a duplicate is caught.
        var namesSeen = new Dictionary<string, int>();
        var codesSeen = new Dictionary<string, int>();
        foreach (var (number, cells) in rows)
        {
            var name = cells.Get("name");
            var code = cells.Get("code");
            var under = cells.Get("under");

            var errors = new List<string>();
            if (name.Length == 0) errors.Add("Name is empty.");
            if (under.Length == 0) errors.Add("Under Group is empty.");
            if (cells.Has("kind") && !IsGroupCell(cells.Get("kind")) && !IsAccountCell(cells.Get("kind")))
                errors.Add($"Group or Account \"{cells.Get("kind")}\" should be Group or Account.");

            var isGroup = IsGroupCell(cells.Get("kind"));
            // The kind prefix lets a group and an account share a name: a group "Cash" and an
            // account "Cash" are not counted as duplicates.
            var nameKey = (isGroup ? "group:" : "account:") + Key(name);

            // Only the first row with a name is recorded, so every later duplicate points back to
            // that first row.
            if (name.Length > 0 && namesSeen.TryGetValue(nameKey, out var firstByName))
                errors.Add($"The same name is on row {firstByName}.");
            else if (name.Length > 0) namesSeen[nameKey] = number;

            if (code.Length > 0 && codesSeen.TryGetValue(Key(code), out var firstByCode))
                errors.Add($"The same code is on row {firstByCode}.");
            else if (code.Length > 0) codesSeen[Key(code)] = number;

            // For example, "1100-A.2" passes, but "11 00" fails because of the space.
            // char.IsLetterOrDigit also accepts non-ASCII letters.
            if (code.Length > 0 && (code.Length > 20 || !code.All(c => char.IsLetterOrDigit(c) || c is '.' or '-')))
                errors.Add("The code can have up to 20 letters, digits, dots or dashes.");

            // The group this account or group goes under: in the chart first, otherwise a
            // group named in the file.
            var parentInChart = under.Length == 0 ? null :
                existing.FirstOrDefault(a => a.IsGroup && (Key(a.Name) == Key(under) || Key(a.Code) == Key(under)))
                ?? existing.Where(a => a.IsGroup && (ContainsKey(Key(a.Name), Key(under)) || Key(a.Code) == Key(under)))
                    .OrderByDescending(a => a.IsActive)
                    .FirstOrDefault();
            (int Row, string Name, string Under)? parentInFile =
                parentInChart == null && fileGroups.TryGetValue(Key(under), out var g) ? g : null;

            // The parent is found in the chart first, where an exact name or code match wins over
            // a ContainsKey match (active groups first). The file's groups are only searched when
            // the chart has no match.
            if (under.Length > 0 && parentInChart == null && parentInFile == null)
                errors.Add($"There is no group \"{under}\" in the chart of accounts or in this file.");
            else if (parentInChart != null && !parentInChart.IsGroup)
                errors.Add($"\"{parentInChart.Code} {parentInChart.Name}\" is an account, not a group, so nothing can go under it.");

            // This is only checked against a parent from the file; for example, a new group
            // "Assets" under "Assets" when the chart has no such group.
            if (isGroup && parentInFile is { } gp && Key(gp.Name) == Key(name))
                errors.Add("It can't go under itself.");

            // For example, a parent that is only in the file, at row 4 with no code, gives "Assets
            // (new, row 4)".
            var groupContext = parentInChart is { } c
                ? $"{c.Code} {c.Name}"
                : parentInFile is { } g2
                    ? fileCodes.TryGetValue(g2.Row, out var cc) ? $"{cc} {g2.Name}" : $"{g2.Name} (new, row {g2.Row})"
                    : under;

            // Accounts get a fixed order of 50. A group's order comes from GroupDepth, and a
            // negative result is treated as a cycle.
            var order = isGroup ? GroupDepth(under, 0) : 50;
            if (order < 0) errors.Add("Its groups go round in a circle.");

            // The normal side comes from the chart parent's type. A parent found only in the file
            // falls back to Asset.
            var debitNormal = parentInChart?.AccountType ?? AccountType.Asset;
            var opening = Opening(cells, ChartRules.IsDebitNormal(debitNormal), errors, "opening");
            if (opening is { } op && (op.Debit != 0m || op.Credit != 0m) && isGroup)
                errors.Add("A group can't have an opening balance; give it to the accounts under it.");

            // What the chart already has at this code, used to say: an update, a no-op, a
            // clash, or already there.
            var atCode = code.Length > 0 ? existing.FirstOrDefault(a => Key(a.Code) == Key(code)) : null;
            // A code match of the other kind is an error, rather than an update that would change
            // a group into an account or back.
            if (atCode != null && atCode.IsGroup != isGroup)
                errors.Add(
                    $"Code {code} is already the {(atCode.IsGroup ? "group" : "account")} " +
                    $"\"{atCode.Name}\"; this {(isGroup ? "group" : "account")} needs its own code. " +
                    "Leave the code empty or use another.");
            // A code match wins. Otherwise a non-empty name is matched against an entry of the
            // same kind.
            var atChart = atCode ?? existing.FirstOrDefault(a => a.IsGroup == isGroup && Key(a.Name) == Key(name) && name.Length > 0);
            // An entry with the same name but the other kind is not updated; it is only mentioned
            // in the message for a new row.
            var atFile = atChart == null && name.Length > 0
                ? existing.FirstOrDefault(a => a.IsGroup != isGroup && Key(a.Name) == Key(name))
                : null;

            // A code of the standard chart is kept for its standard account.
            if (code.Length > 0 && atChart == null)
            {
                // Only checked when nothing in the chart matches, so a row for an existing
                // standard account still reaches the update or skip path.
                var standard = StandardChartOfAccounts.Find(code);
                if (standard != null)
                    errors.Add($"Code {code} is kept for LORNELOR's standard account \"{standard.Name}\". "
                        + "Leave the code empty or use another.");
            }

            var result = Row(number, $"{code} {name}".Trim(), errors);
            plan.Rows.Add(result);
            // The steps below only run when Row gave this row a status other than Error.
            if (result.Status == ImportRowStatus.Error) continue;

            result.Order = order;
            // True only when a debit or credit opening amount is not zero.
            result.Posts = opening is { } o && (o.Debit != 0m || o.Credit != 0m);

            // parentId is null when the parent is only in the file. parentKey passes the Under
            // text to the action in either case.
            var parentId = parentInChart?.Id;
            var parentKey = Key(under);
            var alias = cells.OrNull("alias");

            if (atChart != null)
            {
                // The Skip setting wins even when the row carries an opening balance.
                if (_existing == ExistingRecords.Skip)
                {
                    result.Status = ImportRowStatus.Skip;
                    result.Message = $"Already in the chart as {atChart.Code} {atChart.Name}.";
                }
                else if (atChart.IsSystemAccount && !result.Posts)
                {
                    // A standard account with no opening balance has nothing to change, so it is
                    // skipped.
                    result.Status = ImportRowStatus.Skip;
                    result.Message = $"{atChart.Code} {atChart.Name} is one of LORNELOR's standard accounts; left as it is.";
                }
                else
                {
                    result.Status = ImportRowStatus.Update;
                    result.Message = atChart.IsSystemAccount
                        ? $"Standard account {atChart.Code}: only its opening balance is set."
                        : $"Updates {atChart.Code} {atChart.Name}.";
                    // The code from the file is used if given, otherwise the entry keeps its code;
                    // its active, system and parent values are passed as they are.
                    var target = atChart;
                    // A standard account keeps its own details and takes only the opening balance.
                    result.Run = ctx => UpdateChartAsync(ctx, target.Id, code.Length > 0 ? code : target.Code, isGroup,
                        target.IsActive, target.IsSystemAccount, target.ParentAccountId, name, parentId, parentKey, alias, opening);
                }
            }
            else
            {
                result.Status = ImportRowStatus.Ready;
                result.Message = (isGroup
                        ? $"New group under {groupContext}."
                        : $"New account under {groupContext}.")
                    + (atFile != null ? $" It gets its own code: \"{atFile.Code} {atFile.Name}\" is a {(atFile.IsGroup ? "group" : "account")} with the same name." : "");
                // The closure captures locals declared inside the loop, so each row's action keeps
                // its own values until the plan runs.
                result.Run = ctx => ApplyChartAsync(ctx, under, code, isGroup, name, parentId, parentKey, alias, opening);
            }
        }
    }
}
