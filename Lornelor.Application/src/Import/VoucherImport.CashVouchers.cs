/*
 * Turns spreadsheet rows into a plan of receipt (RV) and payment (PV) vouchers, one planned row
 * for each input row, each marked Error, Ready, AlreadyInLornelor or ExistsButDifferent. Accounts,
 * company options, parties and already-imported RV/PV identities are loaded once, before any row
 * is read. Each row's type, date, cash/bank account, party, amount, method and voucher number are
 * checked in turn, and problems are collected rather than stopping at the first. A Ready row gets
 * a SaveVoucherCommand that only runs later through Run. Ready rows are also registered with a
 * LegacyCheck, which is resolved against the whole plan once every row is done.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using static Lornelor.Application.Features.Import.SalesInvoiceImport;

namespace Lornelor.Application.Features.Import;

// ── Voucher Import — Receipt (RV) and Payment (PV) vouchers, one per row. ────
//
// A party that is only found on the other side (a supplier on a receipt, a customer on a
// payment) is taken as a refund.
public sealed record VoucherImportAccount(string Code, string Name, bool IsCashOrBank);

public sealed record VoucherImportParty(string Code, string Name, bool IsCustomer);

internal static partial class VoucherImport
{
    public static async Task PlanCashVouchersAsync(
        IApplicationDbContext db, Guid companyId, ImportPlan plan,
        List<(int RowNumber, RowValues Values)> rows, CancellationToken ct)
    {
        var Accounts = await AccountsAsync(db, companyId, ct);
        var Column = await Lornelor.Application.Features.Company.CompanyOptions.LoadAsync(db, companyId, ct);
        var PartyRefs = await PartiesAsync(db, companyId, ct);
        var Imported = await ImportedAsync(db, companyId, ["RV", "PV"], ct);
        var Check = new LegacyCheck();
        // byNumber maps a voucher identity to the first row that used it, so a later row with the
        // same number can name that row. byShape is handed to UnnumberedIdent for rows that have
        // no number.
        var byNumber = new Dictionary<string, int>(StringComparer.Ordinal);
        var byShape = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (rowNumber, values) in rows)
        {
            var problems = new List<string>();

            // An unknown type leaves kind null. The row is still planned, but the party lookup,
            // the numbering check and the identity step are skipped.
            var kind = values.Get("type").Trim().ToLowerInvariant() switch
            {
                "rv" or "receipt" or "receipt voucher" or "received" or "r" => VoucherKind.Receipt,
                "pv" or "payment" or "payment voucher" or "paid" or "p" => VoucherKind.Payment,
                _ => (VoucherKind?)null
            };
            if (kind is null)
                problems.Add($@"Type ""{values.Get("type")}"" should be RV (receipt) or PV (payment).");

            // ParseDate tells a malformed date apart from an empty one, so each gets its own
            // message.
            var documentDate = ParseDate(values.Get("date"), out var dateMalformed);
            if (dateMalformed) problems.Add($@"Date ""{values.Get("date")}"" is not a date.");
            else if (documentDate == null) problems.Add("Date is empty.");

            var bank = Either(values, "cashbank", "cashbankname", Accounts, problems);
            // A found account is still rejected if it is a group or if IsCashOrBank says it is not
            // cash or bank.
            var cashBank = bank.Length == 0 ? null : Find(Accounts, bank);
            if (bank.Length == 0) problems.Add("Cash / Bank is empty.");
            else if (cashBank is null) problems.Add($@"There is no account ""{bank}"".");
            else if (cashBank.IsGroup || !IsCashOrBank(Accounts, cashBank))
                problems.Add($@"""{cashBank.Code} {cashBank.Name}"" is not a cash or bank account.");

            // The party code column is used when it is filled; otherwise the party name column is
            // used.
            var given = values.Get("partycode").Trim().Length > 0 ? values.Get("partycode").Trim() : values.Get("party").Trim();
            // The name is compared with exact case-sensitive equality; a code matches in any case.
            PartyRef? Match(bool customer) =>
                PartyRefs.FirstOrDefault(x => x.IsCustomer == customer && (x.Name == given || string.Equals(x.Code, given, StringComparison.OrdinalIgnoreCase)));

            var role = VoucherParty.Account;
            var accountId = Guid.Empty;
            var partyName = given;
            // The expected side is tried first: customers on a receipt, suppliers on a payment.
            // The other side is tried only when there is no match there and the text is not an
            // account code. For example, a receipt from "ACME", where ACME is only a supplier,
            // gets fallback set, so legacy is true and the row is named "RV · Refund from supplier
            // ACME".
            var named = kind != null && given.Length > 0
                ? Match(kind == VoucherKind.Receipt) : null;
            var fallback = kind == null || given.Length == 0 || named != null ||
                           Find(Accounts, given) != null ? null :
                Match(kind == VoucherKind.Payment);
            var legacy = false;
            if (given.Length == 0)
                problems.Add(kind == VoucherKind.Payment
                    ? @"Paid To is empty (fill in its name or its code)."
                    : @"Received From is empty (fill in its name or its code).");
            else if ((named ?? fallback) is { } match)
            {
                role = match.IsCustomer ? VoucherParty.Customer : VoucherParty.Supplier;
                accountId = match.Id;
                partyName = match.Name;
                legacy = fallback != null;
            }
            else
            {
                // If no party matches, the text is looked up as a ledger account, and the row
                // posts to that account through a split.
                var ledger = Find(Accounts, given);
                if (ledger is not null)
                {
                    if (ledger.IsGroup)
                        problems.Add($@"""{ledger.Code} {ledger.Name}"" is a group; use an account under it.");
                    else switch (ledger.Code)
                    {
                        // These two codes are rejected so the entry is made against the customer
                        // or supplier itself.
                        case "1103001" or "2101001":
                            problems.Add("Use the customer's or supplier's own name, not Debtors / Creditors.");
                            break;
                        case var _ when IsCashOrBank(Accounts, ledger):
                            problems.Add("Money moved between cash and bank is a transfer: use the Contra / Transfers import.");
                            break;
                    }

                    // These are assigned even when a problem was just added. Any problem stops the
                    // row at the error check, so these values are never used then.
                    accountId = ledger.Id;
                    partyName = $"{ledger.Code} {ledger.Name}";
                    role = VoucherParty.Account;
                }
                else if (kind != null)
                    problems.Add($@"""{given}"" is not a customer, supplier or account in LORNELOR.");
            }

            var amount = 0m;
            if (!values.Has("amount"))
                problems.Add("Amount is empty.");
            else if (!ImportPlanner.TryAmount(values.Get("amount"), out amount, out _) || amount <= 0)
                problems.Add($@"Amount ""{values.Get("amount")}"" is not a positive number.");

            // An empty method counts as Cash. An unrecognised method is reported and then set to
            // Cash, so method is never null when the command is built.
            var method = values.Get("method").Trim().ToLowerInvariant() switch
            {
                "cash" or "" => VoucherPaymentMethod.Cash,
                "cheque" or "check" or "chq" => VoucherPaymentMethod.Cheque,
                "ibft" or "online" or "online transfer" or "transfer" or "bank transfer" => VoucherPaymentMethod.OnlineTransfer,
                "card" => VoucherPaymentMethod.Card,
                _ => (VoucherPaymentMethod?)null
            };
            if (method is null)
            {
                problems.Add($@"Method ""{values.Get("method")}"" should be Cash, Cheque, Online or Card.");
                method = VoucherPaymentMethod.Cash;
            }

            // A voucher number is passed on only when numbering for this kind is not automatic. In
            // that case the number is required.
            string?
                autoNumbers = kind != null && !Column.For(kind.Value).AutoNumber
                    ? values.OrNull("voucher") : null;
            if (kind != null && !Column.For(kind.Value).AutoNumber && autoNumbers is null)
                problems.Add(@"Voucher No is needed: numbering of these vouchers is typed (Voucher Configuration).");

            var name = (kind == VoucherKind.Payment ? "PV" : "RV") + " · " + (legacy ? (kind == VoucherKind.Payment ? "Refund to customer " : "Refund from supplier ") : "") + partyName;
            // The planned row is added before any status is set, so every input row shows in the
            // plan, including rows that fail.
            var planned = new PlannedRow { RowNumber = rowNumber, Name = name };
            plan.Rows.Add(planned);
            string? identity = null;
            if (kind is not null)
            {
                var k = kind.Value;
                if (documentDate is not null)
                {
                    var d = documentDate.Value;
                    // An identity is built only when the type, the date and a positive amount are
                    // all valid. Otherwise the row cannot be matched with earlier imports.
                    if (amount > 0)
                    {
                        var prefix = k == VoucherKind.Payment ? "PV" : "RV";
                        var No = values.Get("voucher").Trim();
                        if (No.Length > 0)
                        {
                            identity = Ident(prefix, No);
                            // Within one file, a repeated number is reported on the later row,
                            // which names the earlier row number.
                            if (byNumber.TryGetValue(identity, out var was))
                                problems.Add($"Voucher No {No} is on row {was} too: each {prefix} needs its own number.");
                            else byNumber[identity] = rowNumber;
                        }
                        else
                        {
                            identity = UnnumberedIdent(prefix, [bank, given], d, amount, byShape);
                        }

                        // A row already imported is reported as the same or as different, and it
                        // then skips the error check. Any problems collected for it are not shown,
                        // and it gets no Run.
                        if (Imported.TryGetValue(identity, out var prior))
                        {
                            // The label names the voucher number when there is one, otherwise the
                            // party text as typed.
                            var (same, message) = Compare(prior, d, amount, No.Length > 0 ? prefix + " Voucher No " + No : prefix + " " + given);
                            planned.Status = same ? ImportRowStatus.AlreadyInLornelor : ImportRowStatus.ExistsButDifferent;
                            planned.Message = message;
                            continue;
                        }
                    }
                }
            }

            if (problems.Count > 0)
            {
                planned.Status = ImportRowStatus.Error;
                planned.Message = string.Join(" ", problems);
                continue;
            }

            planned.Status = ImportRowStatus.Ready;
            planned.Posts = true;
            planned.PostingDate = documentDate;
            planned.Message = $"{(legacy ? kind == VoucherKind.Payment ? "Refund to customer: " : "Refund from supplier: " : "")}{(kind == VoucherKind.Receipt ? "Received" : "Paid")} {amount:N2} {(kind == VoucherKind.Receipt ? "into" : "from")} {cashBank!.Code} {cashBank.Name} on {documentDate:dd MMM yyyy}";

            // The non-null assertions hold here because a row with no problems must have a kind, a
            // date and a cash/bank account. A customer or supplier becomes the voucher's party. An
            // account instead gets one split for the full amount, with the narration.
            var command = new SaveVoucherCommand(null, kind.Value, VoucherMode.General, documentDate!.Value, cashBank.Id, role,
                role != VoucherParty.Account ? accountId : null, amount, null, null,
                values.OrNull("reference"), values.OrNull("narration"), method.Value, null,
                role != VoucherParty.Account ? null : [new VoucherSplitInput(accountId, amount, values.OrNull("narration"), null)],
                0m, autoNumbers, null, null, 0m, 0m, null, null, null, null, 0m, null, null, null, null, null, 0m,
                null, null, null, null, 0m, null);
            // identity is never null here, because a row with no problems has a kind, a date and a
            // positive amount, and those are what produce it.
            var key = KeyOf(identity!, documentDate.Value, amount);
            // Saving is deferred to Run, which stamps the voucher with the key used to recognise it
            // afterwards and returns the save's error, or null.
            planned.Run = context => SaveMarkedAsync(context, command, key);
            Check.Add([planned], planned, [command], key);
        }

        // Runs only after every row has been planned and registered.
        await Check.ResolveAsync(db, companyId, plan, ct);
    }
}
