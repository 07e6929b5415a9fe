/*
 * Turns chart, customer and supplier rows into saved records by sending the same commands the
 * screens use, and hands out codes for rows that left them blank. Chart rows find their parent
 * either from an existing account id or from a group created earlier in the same run, which
 * `ctx.NewGroups` records, so parent rows must be applied before their children. New groups are
 * recorded there under their name and code for later rows to point at. Party rows create or update
 * a customer or supplier and then post its opening balance. Each method reports a problem as its
 * string result and returns null when it reaches the end with nothing to report.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Plans every workbook row per kind. Existing records are matched by code, so
/// editing and re-importing UPDATES rather than duplicates. Codes are suggested
/// when left blank. Chart rows become accounts and opening balances the SAME way
/// the UI saves them (SaveAccountCommand / SetOpeningBalanceCommand).
/// </summary>
internal sealed partial class ImportPlanner
{
    // ----- Chart of accounts -----

    /// <summary>How deep a group sits among the groups the file itself adds.</summary>
    private static int GroupDepth(
        Dictionary<string, (int, string, string Under)> fileGroups, string under, int guard = 0)
    {
        // Bounds the recursion so a loop among file groups, such as A under B and B under A, ends
        // instead of recursing forever.
        if (guard > 20) return -1;
        // A parent that is not one of the file's own groups, such as an existing account, counts
        // as depth 0; for example, X under file group Y under existing "Assets" gives 1 for X's
        // parent Y.
        if (!fileGroups.TryGetValue(Key(under), out var group)) return 0;
        return 1 + GroupDepth(fileGroups, group.Under, guard + 1);
    }

    /// <summary>
    /// Creates a new account for a chart row that matched nothing, then books its opening balance
    /// if it is a ledger.
    /// </summary>
    private async Task<string?> ApplyChartAsync(
        ImportRunContext ctx,
        string under,
        string given,
        bool isGroup,
        string name,
        Guid? parentId,
        string parentKey,
        string? alias,
        (decimal Debit, decimal Credit)? opening)
    {
        // Parent precedence: an existing account id first, then a group this run already created
        // under parentKey; if neither exists, the parent row failed or was skipped, so this row is
        // refused too.
        Guid target;
        if (parentId is { } known) target = known;
        else if (ctx.NewGroups.TryGetValue(parentKey, out var added)) target = added;
        else return $"Its group \"{under}\" was not added, so this wasn't either.";

        var code = given;
        // A blank code is suggested from the parent's code, its children's codes and every code in
        // the company, so the suggestion fits the parent and avoids clashes.
        if (code.Length == 0)
        {
            // Re-queried on every blank code rather than cached, so each suggestion sees what the
            // database holds at that moment.
            var existing = await ctx.Db.ChartOfAccounts.AsNoTracking()
                .Where(a => a.CompanyId == ctx.CompanyId)
                .Select(a => new { a.Code, a.ParentAccountId, a.Id })
                .ToListAsync(ctx.Ct);
            code = ChartRules.SuggestCode(
                existing.FirstOrDefault(a => a.Id == target)?.Code ?? string.Empty,
                existing.Where(a => a.ParentAccountId == target).Select(a => a.Code),
                existing.Select(a => a.Code),
                isGroup: isGroup);
        }

        // A null AccountId makes this a create; the Type is left null.
        var save = await ctx.Sender.Send(new SaveAccountCommand(
            AccountId: null, ParentId: target, Code: code, Name: name,
            IsGroup: isGroup, Type: null, IsActive: true,
            Details: alias is null
                ? null
                : new AccountMasterDetails(Alias: alias)), ctx.Ct);
        if (save.IsFailure) return save.Error;

        // Later rows may name this group as their parent by either its name or its code, so both
        // keys point to the new id.
        if (isGroup)
        {
            ctx.NewGroups[Key(name)] = save.Value;
            ctx.NewGroups[Key(code)] = save.Value;
            if (given.Length > 0) ctx.NewGroups[Key(given)] = save.Value;
        }

        // Opening balance matches the Chart screen: a group is just the sum of
        // its children, so it takes none; a ledger takes one through the SAME
        // command the form calls.
        if (opening is { } ob && (ob.Debit != 0 || ob.Credit != 0) && !isGroup)
        {
            var opened = await ctx.Sender.Send(
                new SetOpeningBalanceCommand(save.Value, ctx.AsOf, ob.Debit, ob.Credit), ctx.Ct);
            return Fail(opened);
        }
        return null;
    }

    /// <summary>
    /// Updates an account the sheet matched. A system account keeps its own
    /// details and only takes the opening balance.
    /// </summary>
    private async Task<string?> UpdateChartAsync(
        ImportRunContext ctx,
        Guid id,
        string code,
        bool isGroup,
        bool isActive,
        bool isSystemAccount,
        Guid? currentParentId,
        string name,
        Guid? parentId,
        string parentKey,
        string? alias,
        (decimal Debit, decimal Credit)? opening)
    {
        // System accounts skip the save entirely and keep their stored details, parent and code.
        if (!isSystemAccount)
        {
            // With no explicit parent and no group added this run, the account stays under its
            // current parent rather than being moved.
            var parent = parentId
                ?? (ctx.NewGroups.TryGetValue(parentKey, out var added) ? added : currentParentId);
            var save = await ctx.Sender.Send(new SaveAccountCommand(
                AccountId: id, ParentId: parent, Code: code, Name: name,
                IsGroup: isGroup, Type: null, IsActive: isActive,
                Details: alias is null
                    ? null
                    : new AccountMasterDetails(Alias: alias)), ctx.Ct);
            if (save.IsFailure) return save.Error;
        }

        // Unlike the create path, a balance of zero debit and zero credit is still sent here.
        if (opening is { } ob && !isGroup)
        {
            var opened = await ctx.Sender.Send(
                new SetOpeningBalanceCommand(id, ctx.AsOf, ob.Debit, ob.Credit), ctx.Ct);
            return Fail(opened);
        }
        return null;
    }

    /// <summary>Books an opening balance against an account that already exists.</summary>
    private async Task<string?> ApplyOpeningBalanceAsync(ImportRunContext ctx, Guid id, decimal debit, decimal credit)
        => Fail(await ctx.Sender.Send(new SetOpeningBalanceCommand(id, ctx.AsOf, debit, credit), ctx.Ct));

    // ----- Parties (customers + suppliers) -----

    /// <summary>
    /// Suggests a party code the sheet left blank, skipping codes already taken.
    /// </summary>
    private sealed class PartySuggester(string prefix, int next, HashSet<string> takenCodes)
    {
        public string Next()
        {
            string candidate;
            do
            {
                // Zero-pads to four digits: prefix "C" with next 7 gives "C-0007"; past 9999 the
                // number simply grows wider.
                candidate = $"{prefix}-{next++:D4}";
            } while (takenCodes.Contains(Key(candidate)));

            // Marking the code as taken stops a later call in the same run from handing it out
            // again.
            takenCodes.Add(Key(candidate));
            return candidate;
        }
    }

    private async Task<string?> CreatePartyAsync(
        ImportRunContext ctx,
        PlannedRow row,
        RowValues v,
        PartyKind kind,
        bool customers,
        string newCode,
        string name,
        decimal? limit,
        string? newRegistration,
        (decimal Debit, decimal Credit)? opening)
    {
        // The customer is created with OpeningBalance 0; any opening balance is posted afterwards
        // through the separate party-opening command.
        var created = customers
            ? await ctx.Sender.Send(new CreateCustomerCommand(
                Code: newCode, Name: name, Phone: v.OrNull("phone"), Email: v.OrNull("email"),
                Address: v.OrNull("address"), NTNCNIC: v.OrNull("ntn"),
                RegistrationType: newRegistration, CreditLimit: limit ?? 0, OpeningBalance: 0,
                SalesTaxRegistrationNo: v.OrNull("strn"), Cnic: v.OrNull("cnic"), City: v.OrNull("city")), ctx.Ct)
            : await ctx.Sender.Send(new CreateSupplierCommand(
                Code: newCode, Name: name, Phone: v.OrNull("phone"), Email: v.OrNull("email"),
                Address: v.OrNull("address"), CreditLimit: limit ?? 0, NTNCNIC: v.OrNull("ntn"),
                RegistrationType: newRegistration, SalesTaxRegistrationNo: v.OrNull("strn"),
                Cnic: v.OrNull("cnic"), City: v.OrNull("city")), ctx.Ct);
        if (created.IsFailure) return created.Error;
        // The opening balance is posted only when the planned row says it posts.
        return row.Posts ? await PostPartyOpeningAsync(ctx, kind, created.Value, opening) : null;
    }

    private async Task<string?> UpdatePartyAsync(
        ImportRunContext ctx,
        PartyRecord match,
        RowValues v,
        PartyKind kind,
        bool customers,
        string name,
        decimal? limit,
        string? registration,
        string? updatedRegistration,
        (decimal Debit, decimal Credit)? opening)
    {
        // Blank cells fall back to the matched record's stored values, while code, province and
        // active state are always kept from the match.
        var updated = customers
            ? await ctx.Sender.Send(new UpdateCustomerCommand(
                Id: match.Id, Code: match.Code, Name: name,
                Phone: v.OrNull("phone") ?? match.Phone, Email: v.OrNull("email") ?? match.Email,
                Address: v.OrNull("address") ?? match.Address, NTNCNIC: v.OrNull("ntn") ?? match.Ntn,
                Province: match.Province, RegistrationType: updatedRegistration,
                CreditLimit: limit ?? match.CreditLimit, IsActive: match.IsActive,
                SalesTaxRegistrationNo: v.OrNull("strn") ?? match.Strn,
                Cnic: v.OrNull("cnic") ?? match.Cnic, City: v.OrNull("city") ?? match.City), ctx.Ct)
            : await ctx.Sender.Send(new UpdateSupplierCommand(
                Id: match.Id, Code: match.Code, Name: name,
                Phone: v.OrNull("phone") ?? match.Phone, Email: v.OrNull("email") ?? match.Email,
                Address: v.OrNull("address") ?? match.Address,
                CreditLimit: limit ?? match.CreditLimit, IsActive: match.IsActive,
                NTNCNIC: v.OrNull("ntn") ?? match.Ntn, Province: match.Province,
                RegistrationType: registration ?? match.RegistrationType,
                SalesTaxRegistrationNo: v.OrNull("strn") ?? match.Strn, Cnic: v.OrNull("cnic") ?? match.Cnic,
                City: v.OrNull("city") ?? match.City), ctx.Ct);
        // The update path does not check row.Posts; any opening balance present is posted.
        return updated.IsFailure ? updated.Error
            : await PostPartyOpeningAsync(ctx, kind, match.Id, opening);
    }

    private async Task<string?> PostPartyOpeningAsync(ImportRunContext ctx, PartyKind kind, Guid id, (decimal Debit, decimal Credit)? opening)
    {
        // With no opening balance on the row, nothing is sent and the party is left as saved.
        if (opening is not { } ob) return null;
        return Fail(await ctx.Sender.Send(new SetPartyOpeningBalanceCommand(kind, id, ctx.AsOf, ob.Debit, ob.Credit), ctx.Ct));
    }

    // ----- Products -----

    private sealed class ProductSuggester(int next, HashSet<string> takenCodes)
    {
        public string Next()
        {
            string candidate;
            do
            {
                // Numbers run upward from the starting value, and each one already taken is
                // skipped until a free code is found.
                candidate = ProductCodeSuggester.Format(next++);
            } while (takenCodes.Contains(Key(candidate)));
            takenCodes.Add(Key(candidate));
            return candidate;
        }
    }
}
