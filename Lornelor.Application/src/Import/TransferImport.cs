/*
 * Plans a cash or bank transfer import. Each row is checked for its date, From and To accounts
 * from the banking list, a positive amount, a payment method and, when numbering is typed, a
 * voucher number. Each row becomes a PlannedRow with status Error, AlreadyThere, WillChange or
 * Ready. Bank accounts, company options and earlier imported TV idents are loaded once, before the
 * loop. Ready rows get a deferred Run that saves a SaveVoucherCommand under an import key. They
 * are also gathered into a LegacyCheck, which is resolved once after every row is planned.
 */
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// A cash or bank transfer, one row each. A transfer is its own voucher kind
/// (TV), so it drives SaveVoucherCommand directly: its From and To are both
/// taken from LORNELOR's own Cash and Bank group.
/// </summary>
internal static class TransferImport
{
    public static async Task PlanAsync(IApplicationDbContext db, Guid companyId,
        ImportPlan plan, List<(int RowNumber, RowValues Values)> rows, CancellationToken ct)
    {
        var banking = await BankAccounts.LoadAsync(db, companyId, ct);
        var eligible = banking.Accounts;
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        // When true, the voucher column is never passed to the command and voucherNo stays null.
        // When false, that column is required.
        bool autoNumber = options.For(VoucherKind.TransferVoucher).AutoNumber;

        // One DB read for the whole file: every transfer a prior import
        // recorded, matched to the rows below before SaveVoucherCommand is
        // called.
        var imported = await VoucherImport.ImportedAsync(
            db, companyId, ["TV"], ct);

        var legacyCheck = new VoucherImport.LegacyCheck();
        // Maps each numbered ident to the first row that used it, so later rows with the same
        // number in this file can be reported.
        var prefixNumbers = new Dictionary<string, int>(StringComparer.Ordinal);
        // Shared by every unnumbered row in the file and handed to UnnumberedIdent each time.
        var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (row, v) in rows)
        {
            var errors = new List<string>();
            // ParseDate reports unreadable text through badDate and an empty cell as null, so the
            // two cases get different messages.
            DateTime? date = SalesInvoiceImport.ParseDate(v.Get("date"), out bool badDate);
            if (badDate) errors.Add($"Date \"{v.Get("date")}\" is not a date.");
            else if (date == null) errors.Add("Date is empty.");

            ChartOfAccount? from = Account(v, "fromcode", "fromname", "From", errors, eligible);
            ChartOfAccount? to = Account(v, "tocode", "toname", "To", errors, eligible);
            // Checked only when both sides resolved, by comparing account Ids.
            if (from != null && to != null && from.Id == to.Id)
                errors.Add("From and To are the same account.");

            decimal amount = 0m;
            if (!v.Has("amount")) errors.Add("Amount is empty.");
            else if (!ImportPlanner.TryAmount(v.Get("amount"), out amount, out _) || amount <= 0)
                errors.Add($"Amount \"{v.Get("amount")}\" is not a positive number.");

            bool fromBankOrCash = from != null && banking.CashIds.Contains(from.Id);
            bool toBankOrCash = to != null && banking.CashIds.Contains(to.Id);

            // A blank method becomes Cash when either side is in banking.CashIds, and Online
            // otherwise. Any unrecognised text yields null.
            VoucherPaymentMethod? method = v.Get("method").Trim().ToLowerInvariant() switch
            {
                "" => fromBankOrCash || toBankOrCash
                    ? VoucherPaymentMethod.Cash : VoucherPaymentMethod.Online,
                "cash" => VoucherPaymentMethod.Cash,
                "cheque" or "check" or "chq" => VoucherPaymentMethod.Cheque,
                "ibft" or "online" or "online transfer" or "transfer" or "bank transfer"
                    => VoucherPaymentMethod.Online,
                _ => null
            };
            if (method == null)
            {
                errors.Add($"Method \"{v.Get("method")}\" should be Cash, Cheque or Online.");
                // Falls back to Cash so that method.Value below is never null. The row already
                // carries an error, so it is not saved.
                method = VoucherPaymentMethod.Cash;
            }

            string? voucherNo = autoNumber ? null : v.OrNull("voucher");
            if (!autoNumber && voucherNo == null)
                errors.Add("Voucher No is needed: numbering of transfer vouchers is typed (Voucher Configuration).");

            var planned = new PlannedRow { RowNumber = row, Name = $"TV · {from?.Name ?? v.Get("fromcode")} → {to?.Name ?? v.Get("tocode")}" };
            plan.Rows.Add(planned);

            string? importIdent = null;
            if (date != null && amount > 0)
            {
                // Read from the voucher column even under autoNumber, so a typed number still
                // shapes the ident and the duplicate check.
                string typedNo = v.Get("voucher").Trim();
                if (typedNo.Length > 0)
                {
                    importIdent = VoucherImport.Ident("TV", typedNo);
                    // Example: rows 4 and 9 both typed TV-12. Row 4 is stored here, and row 9 gets
                    // "Voucher No TV-12 is on row 4 too".
                    if (prefixNumbers.TryGetValue(importIdent, out int other))
                        errors.Add($"Voucher No {typedNo} is on row {other} too: each transfer needs its own number.");
                    else prefixNumbers[importIdent] = row;
                }
                else
                {
                    // Without a number, the ident comes from each side's raw code and name joined
                    // together, plus the date, the amount and the shared occurrence counter.
                    importIdent = VoucherImport.UnnumberedIdent(
                        "TV", [$"{v.Get("fromcode")}{v.Get("fromname")}", $"{v.Get("tocode")}{v.Get("toname")}"],
                        date.Value, amount, occurrence);
                }

                // A match with an earlier import takes its status and message from Compare. The
                // continue then skips the error check below, so errors gathered for this row are
                // not reported.
                if (imported.TryGetValue(importIdent, out var existing))
                {
                    var (already, message) = VoucherImport.Compare(
                        existing, date.Value, amount, typedNo.Length > 0 ? $"Transfer Voucher No {typedNo}" : "This transfer");
                    planned.Status = already ? ImportRowStatus.AlreadyThere : ImportRowStatus.WillChange;
                    planned.Message = message;
                    continue;
                }
            }

            // All problems are joined into one message, and the row gets no Run.
            if (errors.Count > 0) { planned.Status = ImportRowStatus.Error; planned.Message = string.Join(" ", errors); continue; }

            planned.Status = ImportRowStatus.Ready;
            planned.Posts = true;
            planned.PostingDate = date;
            // The null-forgiving operators hold here because Account adds an error whenever it
            // returns null, and no errors remain. Amounts print with two decimals, for example
            // 1,250.00.
            planned.Message = $"{amount:N2} from {from!.Code} {from.Name} to {to!.Code} {to.Name} on {date:dd MMM yyyy}";
            var command = new SaveVoucherCommand(
                VoucherId: null,
                Kind: VoucherKind.Transfer,
                Mode: VoucherMode.Transfer,
                Date: date!.Value,
                CashBankAccountId: from.Id,
                Amount: amount,
                PaymentMethod: method.Value,
                ToAccountId: to.Id,
                Reference: v.OrNull("reference"),
                Narration: v.OrNull("narration"),
                VoucherNumber: voucherNo);

            // The Run delegate is only stored here and is not called during planning. At run time
            // it saves the command marked with this key, built from the ident, date and amount.
            string key = VoucherImport.KeyOf(importIdent!, date.Value, amount);
            planned.Run = ctx =>
                VoucherImport.SaveMarkedAsync(ctx, command, key);
            legacyCheck.Add(planned, planned, command, key);
        }

        // Called once, after every row, with the rows collected above.
        await legacyCheck.ResolveAsync(db, companyId, plan, ct);
    }

    /// <summary>
    /// Matches an account by its code first, and by its name only when no
    /// code was given.
    /// </summary>
    private static ChartOfAccount? Account(RowValues v, string codeKey, string nameKey, string label,
        List<string> errors, IReadOnlyList<ChartOfAccount> eligible)
    {
        string code = v.Get(codeKey).Trim();
        string name = v.Get(nameKey).Trim();
        // Both columns are blank, so nothing can be matched.
        if (code.Length == 0 && name.Length == 0)
        {
            errors.Add($"{label} is empty (its code or its name).");
            return null;
        }
        // The code wins whenever it is present. In that case the name is used only for the
        // cross-check below.
        var account = code.Length > 0
            ? eligible.FirstOrDefault(a => string.Equals(a.Code, code, StringComparison.OrdinalIgnoreCase))
            : eligible.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        if (account == null)
        {
            errors.Add($"\"{(code.Length > 0 ? code : name)}\" is not a cash or bank account in LORNELOR ({label}).");
            return null;
        }
        // Example: code 1001 belongs to "Main Cash" but the row says "Petty Cash". An error is
        // added, yet the account is still returned, so the same-account check in PlanAsync can
        // still run.
        if (code.Length > 0 && name.Length > 0 && !string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Code {code} is \"{account.Name}\", not \"{name}\".");
        }
        return account;
    }
}
