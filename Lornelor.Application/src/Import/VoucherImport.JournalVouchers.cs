using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// The rows of one voucher are planned as a whole: the voucher goes in whole or not at all, and one
/// already in LORNELOR under its number is compared by its date and its debit total.
///
/// A customer or supplier line is saved as a debit or credit note instead. So a voucher with customer
/// or supplier lines must be one such line against accounts, a set-off of one customer against one
/// supplier, or several customers or suppliers against one account.
/// </summary>
internal static partial class VoucherImport
{
    public static async Task PlanJournalsAsync(IApplicationDbContext db, Guid companyId, ImportPlan plan,
        List<(int RowNumber, RowValues Values)> rows, CancellationToken ct)
    {
        var accounts = await AccountsAsync(db, companyId, ct);
        var parties = await PartiesAsync(db, companyId, ct);
        var options = await Company.CompanyOptions.LoadAsync(db, companyId, ct);
        // With auto-numbering off the voucher keeps the number the rows name.
        var typedNumbers = !options.Journal.AutoNumber;
        var existing = await ImportedAsync(db, companyId, ["JV"], ct);
        var linking = new LegacyCheck();

        // Rows are grouped by the trimmed, lower-cased voucher number, so "JV1" and " jv1" form
        // one voucher. The number shown and saved is the first row's trimmed text, in its own
        // case.
        foreach (IGrouping<string, (int RowNumber, RowValues Values)> csv
                 in rows.GroupBy(r => r.Values.Get("voucher").Trim().ToLowerInvariant()))
        {
            var lines = new List<JournalLine>();
            DateTime? date = null;
            List<string> bad = [];

            var first = csv.First();
            var voucherNo = first.Values.Get("voucher").Trim();

            foreach ((int rowNumber, RowValues v) in csv)
            {
                var errors = new List<string>();
                // Rows with an empty voucher number all fall into one group, and each of them gets
                // this error.
                if (voucherNo.Length == 0)
                {
                    errors.Add("Voucher No is empty.");
                }

                // The first readable date becomes the voucher's date, even if an earlier row's
                // date was unreadable. Each later row is compared with that date.
                DateTime? rowDate = SalesInvoiceImport.ParseDate(v.Get("date"), out var unreadable);
                if (unreadable)
                {
                    errors.Add($"Date \"{v.Get("date")}\" is not a date.");
                }
                else if (rowDate is null)
                {
                    errors.Add("Date is empty.");
                }
                else if (date is null)
                {
                    date = rowDate;
                }
                else if (date != rowDate)
                {
                    errors.Add($"Date differs from the voucher's first row ({date:dd/MM/yyyy}).");
                }

                (Account? account, PartyRef? party, string shown) = JournalTarget(v, accounts, parties, errors);

                var debit = 0m;
                var credit = 0m;
                if (!ImportPlanner.TryAmount(v.Get("debit"), out debit, out _) || debit < 0)
                {
                    errors.Add($"Debit \"{v.Get("debit")}\" is not a positive number.");
                }

                if (!ImportPlanner.TryAmount(v.Get("credit"), out credit, out _) || credit < 0)
                {
                    errors.Add($"Credit \"{v.Get("credit")}\" is not a positive number.");
                }

                if (debit > 0 && credit > 0)
                {
                    errors.Add("Fill in Debit or Credit, not both.");
                }

                // Added only when nothing else is wrong, so a row with an unreadable amount
                // doesn't also get this message.
                if (debit == 0 && credit == 0 && errors.Count == 0)
                {
                    errors.Add("Fill in Debit or Credit.");
                }

                var row = new PlannedRow
                {
                    RowNumber = rowNumber,
                    Name = $"JV {voucherNo} · {shown}",
                    Group = $"JV {voucherNo}"
                };
                if (errors.Count > 0)
                {
                    row.Status = ImportRowStatus.Error;
                    row.Message = string.Join(" ", errors);
                    bad.Add(rowNumber.ToString());
                }

                plan.Rows.Add(row);
                // A party line, or a line whose target wasn't found, carries Guid.Empty as its
                // account. Rows with errors still join the lines so that the totals and the
                // voucher-wide flagging below cover them.
                lines.Add(new JournalLine(row, account?.Id ?? Guid.Empty, party, debit, credit,
                    v.OrNull("linenarration")));
            }

            var totalDebit = lines.Sum(l => l.Debit);
            var totalCredit = lines.Sum(l => l.Credit);
            var imbalance = Math.Abs(totalDebit - totalCredit);
            // Example: debits 100 and credits 90 give "debits and credits differ by 10.00 (debits
            // 100.00, credits 90.00)".
            var balanceNote = imbalance == 0 ? null : $"debits and credits differ by {imbalance:N2} (debits {totalDebit:N2}, credits {totalCredit:N2})";

            var identity = Ident("JV", voucherNo);
            // This check runs before any error handling. A voucher already stored under this
            // number marks every row Done or Conflict, which replaces any row error found above,
            // and nothing is saved.
            if (voucherNo.Length > 0 && date is { } okDate && existing.TryGetValue(identity, out var stored))
            {
                (bool agrees, var why) = Compare(stored, okDate, totalDebit, $"Voucher No {voucherNo}");
                foreach (JournalLine line in lines)
                {
                    line.Row.Status = agrees ? ImportRowStatus.Done : ImportRowStatus.Conflict;
                    line.Row.Message = why;
                }

                continue;
            }

            // Every row of a voucher is flagged if one of them is — the voucher goes in whole or not at
            // all — and a wrong debit total leaves the whole voucher alone.
            var lineError = bad.Count > 0
                ? $"Voucher {voucherNo} is left out: {(bad.Count == 1 ? "row " : "rows ")}{string.Join(", ", bad)} {(bad.Count == 1 ? "has an error" : "have errors")}{(balanceNote is null ? "." : "; its " + balanceNote + ".")}"
                : lines.Count < 2
                    ? $"Voucher {voucherNo} needs at least two lines."
                    : balanceNote is null ? null : $"Voucher {voucherNo}: {balanceNote}.";

            // A customer or supplier line is saved as a debit or credit note rather than as a line of the
            // journal: that is what moves the balance it points at.
            List<SaveVoucherCommand>? notes = null;
            // Here bad is empty, so every row had a readable date and date is set. There are also
            // at least two lines and they balance.
            if (lineError is null && lines.Any(l => l.Party is not null))
            {
                (notes, lineError) = NotesFor(voucherNo, lines, date!.Value,
                    first.Values.OrNull("reference"), first.Values.OrNull("narration"));
                if (lineError is not null)
                {
                    lineError = $"Voucher {voucherNo}: {lineError}";
                }
            }

            if (lineError is not null)
            {
                // Rows already in error keep their own message; only the others take the voucher's
                // reason.
                foreach (JournalLine line in lines.Where(l => l.Row.Status != ImportRowStatus.Error))
                {
                    line.Row.Status = ImportRowStatus.Error;
                    line.Row.Message = lineError;
                }

                continue;
            }

            foreach (JournalLine line in lines)
            {
                line.Row.Status = ImportRowStatus.Ready;
                line.Row.Message = line.Debit > 0 ? $"Dr {line.Debit:N2}" : $"Cr {line.Credit:N2}";
            }

            // Only the first row posts and carries the save. The other rows are Ready but do
            // nothing on their own.
            PlannedRow row1 = lines[0].Row;
            row1.Posts = true;
            row1.PostingDate = date;
            var dateLabel = date!.Value;

            if (notes is not null)
            {
                // Where a note kind isn't auto-numbered, the first note takes the voucher number
                // and the later ones get a suffix. Example: voucher 45 giving three notes numbers
                // them 45, 45-2 and 45-3.
                List<SaveVoucherCommand> numbered = notes
                    .Select((n, i) => !options.For(n.Kind).AutoNumber
                        ? n with { VoucherNumber = i == 0 ? voucherNo : $"{voucherNo}-{i + 1}" }
                        : n)
                    .ToList();

                row1.Message += $" · saved as {Say(numbered)} on {dateLabel:dd MMM yyyy}";
                // The key is built from the same voucher identity, date and debit total that the
                // already-imported comparison uses.
                var noteKey = KeyOf(identity, dateLabel, totalDebit);
                row1.Run = ctx => SaveMarkedAsync(ctx, numbered, noteKey);
                linking.Add(lines.Select(l => l.Row).ToList(), row1, numbered, noteKey);
                continue;
            }

            row1.Message += $" · voucher of {totalDebit:N2} on {dateLabel:dd MMM yyyy}";

            var journalLines = lines.Select(l
                    => new VoucherJournalLineInput(l.AccountId, l.Debit, l.Credit, l.Narration, null))
                .ToList();

            var journal = new SaveVoucherCommand(
                null,
                VoucherKind.Journal,
                VoucherMode.Prepared,
                dateLabel,
                null,
                null,
                null,
                0m,
                null,
                journalLines,
                first.Values.OrNull("reference"),
                first.Values.OrNull("narration"),
                VoucherPaymentMethod.Undefined,
                null,
                null,
                0m,
                typedNumbers ? voucherNo : null,
                null,
                null,
                0m,
                0m,
                null,
                null,
                null,
                null,
                0m,
                null,
                null,
                null,
                null,
                null,
                0m,
                null,
                null,
                null,
                null,
                0m,
                null);

            var imported = KeyOf(identity, dateLabel, totalDebit);
            row1.Run = ctx => SaveMarkedAsync(ctx, [journal], imported);
            linking.Add(lines.Select(l => l.Row).ToList(), row1, [journal], imported);
        }

        // Runs once, after every voucher has been planned.
        await linking.ResolveAsync(db, companyId, plan, ct);
    }

    /// <summary>
    /// The journal line of one CSV row: an account by its code or name, or a customer or supplier by
    /// its Party Code or Party Name.
    /// </summary>
    private static (Account?, PartyRef?, string) JournalTarget(RowValues v, List<Account> accounts,
        List<PartyRef> parties, List<string> errors)
    {
        var accountCode = v.Get("account").Trim();
        var accountName = v.Get("accountname").Trim();
        var partyCode = v.Get("partycode").Trim();
        var partyName = v.Get("partyname").Trim();

        if (partyCode.Length > 0 || partyName.Length > 0)
        {
            if (accountCode.Length > 0 || accountName.Length > 0)
            {
                errors.Add("Fill in the account or the customer / supplier of a line, not both.");
                // The code, or else the name, labels the row even though nothing was found.
                return (null, null, partyCode.Length > 0 ? partyCode : partyName);
            }

            var byCode = partyCode.Length > 0 ? PartiesByCode(parties, partyCode) : [];
            var byName = partyName.Length > 0
                ? PartiesByName(parties, partyName)
                : [];

            // A party code that matches no party falls back to an account only when no party name
            // was given. With a name as well, it is reported as an unknown code.
            if (partyCode.Length > 0 && byCode.Count == 0)
            {
                // A code that is no customer's or supplier's is tried as an account before it's called
                // a typo.
                Account? account = Find(accounts, partyCode);
                if (account is not null && partyName.Length == 0)
                {
                    return CheckAccount(account, errors);
                }

                errors.Add($"There is no customer or supplier with the code \"{partyCode}\".");
                return (null, null, partyCode);
            }

            // When both a code and a name are given, the code picks the party and the name is only
            // checked against it below.
            var candidates = partyCode.Length > 0 ? byCode : byName;
            if (candidates.Count == 0)
            {
                // A name that is no customer's or supplier's may still be an account's.
                Account? account = Find(accounts, partyName);
                if (account is not null)
                {
                    return CheckAccount(account, errors);
                }

                errors.Add($"There is no customer or supplier \"{partyName}\".");
                return (null, null, partyName);
            }

            // A customer and a supplier can share a name or even a code.
            if (candidates.Count > 1)
            {
                errors.Add($"\"{(partyCode.Length > 0 ? partyCode : partyName)}\" is both a customer and a supplier: use the code of the one meant.");
                return (null, null, partyCode.Length > 0 ? partyCode : partyName);
            }

            var party = candidates[0];
            if (partyCode.Length > 0 && partyName.Length > 0
                && !string.Equals(party.Name, partyName, StringComparison.OrdinalIgnoreCase))
            {
                // The party is still returned, so the row shows who the code belongs to alongside
                // the error.
                errors.Add($"Code {partyCode} is \"{party.Name}\", not \"{partyName}\".");
            }

            return (null, party, $"{party.Code} {party.Name}");
        }

        // An account code wins over a customer or supplier of that code or name.
        var given = Either(v, "account", "accountname", accounts, errors);
        if (given.Length == 0)
        {
            errors.Add("Account is empty (or fill in Party Code for a customer or supplier).");
            return (null, null, given);
        }

        // An exact account code, compared without case, is tried before any party lookup.
        var account2 = accounts.FirstOrDefault(a => string.Equals(a.Code, given, StringComparison.OrdinalIgnoreCase));
        if (account2 is null)
        {
            List<PartyRef> parties2 = PartiesByCode(parties, given);
            if (parties2.Count == 0 && Find(accounts, given) is null)
            {
                // Party names are tried only when the value is neither a party code nor an account
                // found by Find.
                parties2 = PartiesByName(parties, given);
            }

            // As a party code or name when the chart doesn't already call it an account; two parties by
            // one name are ambiguous.
            if (parties2.Count == 1)
            {
                return (null, parties2[0], $"{parties2[0].Code} {parties2[0].Name}");
            }

            if (parties2.Count > 1)
            {
                errors.Add($"\"{given}\" is both a customer and a supplier: use the code of the one meant.");
                return (null, null, given);
            }

            account2 = Find(accounts, given);
        }

        if (account2 is null)
        {
            errors.Add($"There is no account, customer or supplier \"{given}\" in LORNELOR.");
            return (null, null, given);
        }

        return CheckAccount(account2, errors);
    }

    private static (Account?, PartyRef?, string) CheckAccount(Account account, List<string> errors)
    {
        // Only the first failing check is reported. The account is returned either way, so the row
        // shows its code and name.
        if (account.IsGroup)
        {
            errors.Add($"\"{account.Code} {account.Name}\" is a group; use an account under it.");
        }
        else if (!account.IsActive)
        {
            errors.Add($"\"{account.Code} {account.Name}\" is inactive.");
        }
        else if (account.Code is "1103001" or "2101001")
        {
            errors.Add("Debtors and Creditors are kept by each customer's and supplier's balance: put the "
                       + "customer's or supplier's code in Party Code instead.");
        }

        return (account, null, $"{account.Code} {account.Name}");
    }

    /// <summary>
    /// The debit / credit notes a set of party lines becomes: one customer or supplier against accounts
    /// is one note split over those accounts, one customer against one supplier is a set-off, and several
    /// customers or suppliers against one account is one note for each. Anything else comes back as a
    /// reason instead.
    /// </summary>
    private static (List<SaveVoucherCommand>? Notes, string? Error) NotesFor(string voucherNo,
        List<JournalLine> lines, DateTime date, string? reference, string? narration)
    {
        var isParty = lines.Where(l => l.Party is not null).ToList();
        List<JournalLine> accountLines = lines.Where(l => l.Party is null).ToList();

        // One customer or supplier against account(s): a note split over the account lines.
        if (isParty.Count == 1)
        {
            var party = isParty[0];
            if (accountLines.Count == 0)
            {
                return (null, "a customer or supplier line needs another line to balance it.");
            }

            // Only the accounts on the other side of the party line can be the note's split.
            if (accountLines.Any(a => (a.Debit > 0) == (party.Debit > 0)))
            {
                return (null, "A line on a customer or supplier is saved as a debit or credit note, so such a voucher can have one customer or supplier against accounts, one customer against one supplier (a set-off), or several customers / suppliers against one account. Split it into vouchers like that.");
            }

            List<SaveVoucherCommand> note = [NoteFor(party, accountLines.Select(a
                => new VoucherSplitInput(a.AccountId, a.Amount, a.Narration, null)).ToList(), null, party.Amount)];
            return (note, null);
        }

        // Two parties and nothing else — a set-off: the debited party's note, against the credited one.
        if (isParty.Count == 2 && accountLines.Count == 0)
        {
            // The voucher balances and every line has exactly one nonzero side, so one of the two
            // party lines is a debit. Its amount equals the credited line's.
            JournalLine debited = isParty.First(l => l.Debit > 0);
            JournalLine? credited = isParty.FirstOrDefault(l => l.Credit > 0 && !ReferenceEquals(l, debited));
            if (credited is null)
            {
                return (null, "A line on a customer or supplier is saved as a debit or credit note, so such a voucher can have one customer or supplier against accounts, one customer against one supplier (a set-off), or several customers / suppliers against one account. Split it into vouchers like that.");
            }

            // A set-off needs one customer and one supplier. Two customers or two suppliers are
            // refused.
            if (debited.Party!.IsCustomer == credited.Party!.IsCustomer)
            {
                return (null, debited.Party.IsCustomer
                    ? "moving a balance from one customer to another isn't a set-off: make a credit note to one and a debit note to the other, each against an account."
                    : "moving a balance from one supplier to another isn't a set-off: make a debit note to one and a credit note to the other, each against an account.");
            }

            List<SaveVoucherCommand> note = [NoteFor(debited, null, credited.Party.Id, debited.Amount)];
            return (note, null);
        }

        // Several customers or suppliers against one account: a note for each, against that account.
        if (accountLines.Count == 1 && isParty.All(l => (l.Debit > 0) != (accountLines[0].Debit > 0)))
        {
            var account = accountLines[0];
            List<SaveVoucherCommand> parties = isParty.Select(p => NoteFor(p,
                [new VoucherSplitInput(account.AccountId, p.Amount, account.Narration, null)],
                null, p.Amount)).ToList();
            return (parties, null);
        }

        return (null, "A line on a customer or supplier is saved as a debit or credit note, so such a voucher can have one customer or supplier against accounts, one customer against one supplier (a set-off), or several customers / suppliers against one account. Split it into vouchers like that.");

        // One customer or supplier line's debit / credit note on the voucher's date, with the voucher's
        // reference and narration; a set-off names the other party.
        SaveVoucherCommand NoteFor(JournalLine party, List<VoucherSplitInput>? split, Guid? setOffPartyId,
            decimal amount)
            => new(
                null,
                party.Debit > 0 ? VoucherKind.DebitNote : VoucherKind.CreditNote,
                VoucherMode.Prepared,
                date,
                null,
                party.Party!.IsCustomer ? VoucherParty.Customer : VoucherParty.Supplier,
                party.Party.Id,
                amount,
                null,
                null,
                reference,
                narration,
                VoucherPaymentMethod.Undefined,
                null,
                split,
                0m,
                null,
                null,
                null,
                0m,
                0m,
                null,
                null,
                null,
                null,
                0m,
                null,
                setOffPartyId,
                null,
                null,
                null,
                0m,
                null,
                null,
                null,
                null,
                0m,
                null);
    }

    private static string Say(List<SaveVoucherCommand> notes)
    {
        // More than one note is described only by how many there are.
        if (notes.Count > 1)
        {
            return $"{notes.Count} debit / credit notes";
        }

        SaveVoucherCommand note = notes[0];
        return $"a {(note.Kind == VoucherKind.DebitNote ? "debit" : "credit")} note" + (note.CounterPartyId is null ? "" : " (set-off)");
    }

    /// <summary>
    /// Splits a key of at least four '|'-separated parts into everything before its last two parts and
    /// those last two parts; a shorter key gives null.
    /// </summary>
    internal static (string, string)? SplitKey(string key)
    {
        var parts = key.Split('|');
        if (parts.Length >= 4)
        {
            // Example: "a|b|c|d" gives ("a|b", "c|d"); "a|b|c" gives null.
            return (string.Join('|', parts[..^2]), parts[^2] + "|" + parts[^1]);
        }

        return null;
    }
}
