using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Reads an upload against the template's columns and reports what an import
/// would do: clean rows to add, rows to skip because they already exist, and
/// rows that would fail. Nothing is written here — the plan's work runs when
/// the import is committed.
/// </summary>
internal sealed partial class ImportPlanner(IApplicationDbContext db, Guid companyId,
    ImportKind kind, ExistingRecords existing, IBuyerTaxCheck? buyerTax = null,
    IFbrHsUnits? hsUnits = null)
{
    public async Task<ImportPlan> PlanAsync(ImportSheet sheet, CancellationToken ct)
    {
        var plan = new ImportPlan();
        var columns = ImportLayouts.Columns(kind);

        // Map each sheet column to a column key by its (normalized) header, so
        // an uploadee can reorder or drop columns — though not rename them.
        var map = new Dictionary<int, string>();
        // When two sheet columns map to the same key, the first one (leftmost) is kept and the
        // later one is ignored. Blank headings are skipped.
        for (var i = 0; i < sheet.Headers.Count; i++)
        {
            var heading = ImportLayouts.Normalize(sheet.Headers[i]);
            if (heading.Length == 0) continue;
            var match = columns.FirstOrDefault(c => c.AllHeadings.Any(h => ImportLayouts.Normalize(h) == heading));
            if (match is not null && !map.ContainsValue(match.Key)) map[i] = match.Key;
        }

        foreach (var missing in columns.Where(c => c.Required && !map.ContainsValue(c.Key)))
            plan.SheetProblems.Add($"The column \"{missing.Heading}\" is missing. Use the template's headings in the first row.");

        // If any required column is missing, the plan stops before any row is read, so a sheet
        // gets no row errors until its headings are fixed.
        if (plan.SheetProblems.Count > 0) return plan;

        // Blank rows are dropped, but every kept row keeps its sheet row number, so messages point
        // at the real row.
        var rows = sheet.Rows
            .Select(r => (r.RowNumber, Values: new RowValues(map.ToDictionary(m => m.Value, m => r.Cells[m.Key]))))
            .Where(r => !r.Values.IsEmpty)
            .ToList();

        if (rows.Count == 0)
        {
            plan.SheetProblems.Add("The sheet has headings but no rows to import.");
            return plan;
        }

        // Any kind not listed here returns an empty plan with no sheet problems.
        switch (kind)
        {
            case ImportKind.ChartOfAccounts: await PlanChartAsync(plan, rows, ct); break;
            case ImportKind.OpeningBalances: await PlanOpeningsAsync(plan, rows, ct); break;
            case ImportKind.Customers: await PlanPartiesAsync(plan, rows, customers: true, ct); break;
            case ImportKind.Suppliers: await PlanPartiesAsync(plan, rows, customers: false, ct); break;
            case ImportKind.Products: await PlanProductsAsync(plan, rows, ct); break;
            case ImportKind.SalesInvoices: await SalesInvoiceImport.PlanAsync(db, companyId, plan, rows, ct, buyerTax, hsUnits); break;
            case ImportKind.JournalVouchers: await VoucherImport.PlanJournalsAsync(db, companyId, plan, rows, ct); break;
            case ImportKind.CashVouchers: await VoucherImport.PlanCashVouchersAsync(db, companyId, plan, rows, ct); break;
            case ImportKind.PurchaseInvoices: await PurchaseBillImport.PlanAsync(db, companyId, plan, rows, ct); break;
            case ImportKind.Transfers: await TransferImport.PlanAsync(db, companyId, plan, rows, ct); break;
        }
        return plan;
    }

    private static PlannedRow Row(int number, string name, List<string> errors)
    {
        var r = new PlannedRow { RowNumber = number, Name = name };
        // The errors are joined with spaces into one message. A row with no errors keeps the
        // PlannedRow's default status.
        if (errors.Count > 0) { r.Status = ImportRowStatus.Error; r.Message = string.Join(" ", errors); }
        return r;
    }

    private static string Key(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant();

    // --- Amounts: "45,200.50 Dr" -----------------------------------------

    /// <returns>false when the cell isn't a number.</returns>
    /// <param name="debitSide"> true/false from a Dr/Cr suffix on the amount itself; null when there is none.</param>
    public static bool TryAmount(string? text, out decimal value, out bool? debitSide)
    {
        // An empty or blank cell is a valid amount: zero, with no side. The text must not be null.
        value = 0;
        debitSide = null;
        var s = text!.Trim();
        if (s.Length == 0) return true;

        var lower = s.ToLowerInvariant();
        if (lower.EndsWith("dr")) { debitSide = true; s = s[..^2]; }
        else if (lower.EndsWith("cr")) { debitSide = false; s = s[..^2]; }

        // "Rs." is stripped before "Rs" so no stray dot is left behind. Example: "Rs. 1,200 Dr"
        // loses its suffix, then becomes "1200".
        s = s.Replace("Rs.", "", StringComparison.OrdinalIgnoreCase).Replace("Rs", "", StringComparison.OrdinalIgnoreCase)
            .Replace("PKR", "", StringComparison.OrdinalIgnoreCase).Replace(",", "").Replace(" ", "").Trim();

        var negative = false;
        if (s.StartsWith('(') && s.EndsWith(')')) { negative = true; s = s[1..^1]; }
        // A bare "Dr" or "Cr" is rejected. A bare currency word such as "Rs" passes as zero.
        if (s.Length == 0) return debitSide is null; // "Dr" alone isn't an amount

        // Invariant culture, with commas and spaces already removed. Example: "45,200.50 Dr"
        // parses to 45200.50 with the debit side.
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
        if (negative) value = -value;
        return true;
    }

    /// <summary>
    /// A missing column returns null with no error. A Dr/Cr suffix is accepted, but its side is
    /// thrown away.
    /// </summary>
    private static decimal? Number(RowValues v, string key, string label, List<string> errors, bool allowNegative = false)
    {
        if (!v.Has(key)) return null;
        if (!TryAmount(v.Get(key), out var value, out _) || (!allowNegative && value < 0))
        { errors.Add($"{label} \"{v.Get(key)}\" is not a {(allowNegative ? "" : "positive ")}number."); return null; }
        return value;
    }

    private static (decimal Debit, decimal Credit)? Opening(RowValues v, bool debitNormal, List<string> errors,
        string amountKey = "opening", string? debitKey = null, string? creditKey = null)
    {
        // A statement exports Debit and Credit as two columns — a credit-normal
        // account (customer, supplier) sits in the Credit column with Debit
        // empty, and vice versa.
        if (debitKey is not null && (v.Has(debitKey) || v.Has(creditKey)))
        {
            var debit = Number(v, debitKey, "Debit", errors) ?? 0;
            var credit = Number(v, creditKey!, "Credit", errors) ?? 0;
            // The pair is still returned so the caller can go on, but the added error keeps the
            // row from importing.
            if (debit > 0 && credit > 0) errors.Add("Fill in Debit or Credit, not both.");
            return (debit, credit);
        }

        if (!v.Has(amountKey)) return null;
        if (!TryAmount(v.Get(amountKey), out var amount, out var side)) { errors.Add($"Opening balance \"{v.Get(amountKey)}\" is not a number."); return null; }

        // The side is decided in this order: the Dr/Cr column, then a Dr/Cr suffix on the amount,
        // then the account's normal side. Example: "500 Cr" with a Dr/Cr column of "Dr" gives a
        // debit of 500.
        var debitSide = side ?? debitNormal;
        if (v.Has("drcr"))
            switch (Key(v.Get("drcr")))
            {
                case "dr" or "debit" or "d": debitSide = true; break;
                case "cr" or "credit" or "c": debitSide = false; break;
                default: errors.Add($"Dr/Cr \"{v.Get("drcr")}\" should be Dr or Cr."); return null;
            }

        // Example: for a debit-normal row, "-300" becomes (0, 300), and "(300) Dr" also becomes a
        // 300 credit. A zero amount returns (0, 0).
        if (amount < 0) { debitSide = !debitSide; amount = -amount; } // a negative balance is the other side
        return debitSide ? (amount, 0) : (0, amount);
    }

    private static string? Fail(Lornelor.Application.Common.Result result) => result.IsFailure ? result.Error : null;

    private async Task PlanChartAsync(ImportPlan plan, List<(int RowNumber, RowValues Values)> rows, CancellationToken ct)
    {
        // Two passes: create the groups first, so a ledger row further down the
        // sheet can find its parent.
        var knownCodes = await db.AccountGroups.Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Code, g.Path }).ToListAsync(ct);
        var byPath = knownCodes.ToDictionary(g => Key(g.Path), g => (Guid?)g.Id);
        var pending = new List<(AccountGroup Group, string FullPath, string HeadPath)>();

        void Plan(int rowNumber, RowValues v, bool expectGroup)
        {
            var errors = new List<string>();
            var code = v.Text("code");
            var name = v.Text("name");
            var head = v.Text("head");

            Column? type = null;
            // The Type column is used only when there is no Head column. It then takes the head's
            // place, and head is cleared.
            if (v.Has("type") && !v.Has("head")) { type = ChartImport.Type(v.Text("type"), errors); head = ""; }
            if (v.Text("group").Length > 0 && IsGroupCell(v.Text("group"))) expectGroup = true;
            else if (IsAccountCell(v.Text("group")) && v.Text("group").Length > 0) expectGroup = false;

            if (name.Length == 0) { plan.Rows.Add(Row(rowNumber, "(no name)", [.. errors, "Name is empty."])); return; }
            if (!type.HasValue && head.Length == 0) { plan.Rows.Add(Row(rowNumber, name, ["Choose the head (Asset, Liability, Income, …) or an account type."])); return; }

            if (expectGroup)
            {
                // The head alone is a complete path only at the root; under a
                // parent the full path is the parent's path plus the name.
                var parent = ChartImport.FindHead(byPath, head);
                if (head.Length > 0 && parent is null && ChartImport.Heads(head) is null)
                { errors.Add($"Head \"{head}\" doesn't exist — name the parent group as it appears in the sheet."); }

                // The parent's path is found by looking up its id again in byPath.
                var full = parent is null ? ChartImport.Heads(head) : $"{byPath.First(kv => kv.Value == parent).Key}/{name}";
                var exists = byPath.ContainsKey(Key(full));
                plan.Rows.Add(Row(rowNumber, name, errors));
                if (errors.Count > 0) return;
                if (exists) { plan.Rows[^1].Status = ImportRowStatus.Skip; plan.Rows[^1].Message = $"Group \"{name}\" already exists here."; return; }

                var group = new AccountGroup
                {
                    Id = Guid.NewGuid(), CompanyId = companyId, ParentId = parent, Name = name,
                    Nature = type ?? ChartImport.Nature(ChartImport.Heads(head)),
                };
                // The new group is recorded under its path now, so a later row in this same loop
                // can name it as its head. A group therefore has to sit above the rows that hang
                // under it.
                byPath[Key(full)] = group.Id;
                plan.Rows[^1].Status = ImportRowStatus.Create;
                pending.Add((group, full, head));
                return;
            }

            // A ledger.
            if (head.Length > 0 && ChartImport.Heads(head) is null)
                errors.Add($"Head \"{head}\" doesn't exist.");
            var account = ChartImport.AccountKind(v.Text("type"), errors);
            var openingValues = Opening(v, debitNormal: true, errors);
            var parentId = head.Length == 0 ? null : byPath.GetValueOrDefault(ChartImport.Heads(head)!);
            if (head.Length > 0 && parentId is null) errors.Add($"Head \"{head}\" couldn't be resolved — create the group first or check its spelling.");

            var row = Row(rowNumber, name, errors);
            plan.Rows.Add(row);
            if (errors.Count > 0) return;

            // The code decides a duplicate when there is one. The name is checked only for rows
            // without a code.
            var duplicateCode = code.Length > 0 && existing.AccountCodes.Contains(code);
            var duplicateName = code.Length == 0 && existing.AccountNames.Contains(name);
            if (duplicateCode || duplicateName) { row.Status = ImportRowStatus.Skip; row.Message = $"Account \"{(duplicateCode ? code : name)}\" already exists."; return; }

            row.Message = $"Add under {ChartImport.Heads(head)!.Split('/').Last()}";
            plan.Work.Add(ctx =>
            {
                var a = new Account
                {
                    Id = Guid.NewGuid(), CompanyId = companyId, ParentId = parentId, Name = name,
                    Type = account, AllowPosting = true, IsContraAccount = v.Text("contra").ToLowerInvariant() is "yes" or "y" or "true",
                    OpeningDebit = openingValues?.Debit ?? 0, OpeningCredit = openingValues?.Credit ?? 0,
                };
                // A blank code leaves Account.Code as it is set by default.
                if (code.Length > 0) a.Code = code;
                ctx.Account("accounts").Add(a);
                return "1 account";
            });
        }

        foreach (var r in rows) Plan(r.RowNumber, r.Values, expectGroup: false);

        // Pass two: a group's parent is the group its head names without the
        // last segment, and its path follows from that head.
        plan.Work.Add(ctx =>
        {
            foreach (var (group, full, head) in pending)
            {
                // The parent is found again at commit from the head minus its last segment, which
                // replaces the parent set while planning. Example: head "Assets/Current" with name
                // "Cash" gives parent head "Assets" and the path Heads("Assets")/Cash.
                var parentHead = head.Contains('/') ? head[..head.LastIndexOf('/')] : "";
                group.ParentId = parentHead.Length == 0 ? null : byPath.GetValueOrDefault(ChartImport.Heads(parentHead)!);
                // A group whose parent head doesn't resolve is not added, though pending.Count
                // still includes it.
                if (group.ParentId is null && parentHead.Length > 0) continue;

                group.Path = parentHead.Length == 0 ? $"{ChartImport.Heads(head)}/{group.Name}"
                    : $"{ChartImport.Heads(parentHead)}/{group.Name}";
                ctx.Account("groups").Add(group);
            }
            return $"{pending.Count} group{(pending.Count == 1 ? "" : "s")}";
        });

        // The count includes every pending group, even ones the commit step leaves out.
        plan.Count("groups", pending.Count);
    }

    // The Group column tells a group row from a ledger row.
    private static bool IsGroupCell(string text) => Key(text) is "group" or "g" or "yes" or "y" or "true" or "heading";
    private static bool IsAccountCell(string text) => Key(text) is "account" or "ledger" or "no" or "false" or "a" or "n" or "";

    // --- Opening balances ------------------------------------------------

    private async Task PlanOpeningsAsync(ImportPlan plan, List<(int RowNumber, RowValues Values)> rows, CancellationToken ct)
    {
        var accounts = await db.Accounts.Where(a => a.CompanyId == companyId)
            .Select(a => new { a.Id, a.Code, a.Name, a.Type }).ToListAsync(ct);

        void Plan(int rowNumber, RowValues v)
        {
            var errors = new List<string>();
            var code = v.Text("code");
            var name = v.Text("name");
            var amount = Opening(v, debitNormal: true, errors);
            // With no amount and no error yet, the row gets one message saying what to fill in.
            if (amount is null && errors.Count == 0)
                errors.Add(v.Has("debit") || v.Has("credit") ? "Fill in Debit or Credit — both are empty."
                    : "Write the amount, or a Dr/Cr amount or two Debit/Credit columns.");
            if (amount?.Debit == 0 && amount?.Credit == 0) errors.Add("Both Debit and Credit are empty.");

            // The sheet names the account by its code when it has one and its
            // name when it doesn't — the same value the exporter wrote.
            var account = code.Length > 0 ? accounts.FirstOrDefault(a => Key(a.Code) == Key(code))
                : name.Length == 0 ? null
                : accounts.FirstOrDefault(a => Key(a.Name) == Key(name))
                  ?? accounts.FirstOrDefault(a => Key(a.Name).Contains(Key(name)) || Key(name).Contains(Key(a.Name)));

            var row = Row(rowNumber, code.Length > 0 ? code : name, errors);
            plan.Rows.Add(row);
            if (errors.Count > 0) return;
            if (account is null) { row.Status = ImportRowStatus.Error; row.Message = $"No account with code or name \"{(code.Length > 0 ? code : name)}\" — import the chart of accounts first."; return; }
            // An account that already has an opening balance is skipped rather than opened a
            // second time.
            if (existing.OpeningAccounts.Contains(account.Id)) { row.Status = ImportRowStatus.Skip; row.Message = "Already opened."; return; }

            row.Message = (amount!.Value.Debit > 0 ? "Opening debit " : "Opening credit ") + (amount.Value.Debit > 0 ? amount.Value.Debit : amount.Value.Credit).ToString("N2");
            plan.Work.Add(ctx =>
            {
                // A heading account carries no balance, so its row reports that nothing changed.
                if (account.Type == AccountType.Heading) return "0 — nothing changed"; // a heading carries no balance
                return "1 account";
            });
        }

        foreach (var r in rows) Plan(r.RowNumber, r.Values);
        // All openings go into one journal entry built from the rows still marked Create. Each
        // amount is read again from its sheet row, matched by row number.
        plan.Work.Add(ctx =>
        {
            var entry = Lornelor.Application.Features.Accounting.OpeningBalances.Prepare(plan.Rows
                .Where(r => r.Status == ImportRowStatus.Create).Select(r =>
                {
                    var v = rows.First(x => x.RowNumber == r.RowNumber).Values;
                    var code = v.Text("code");
                    // The ! holds because a Create row already passed the check that its amount is
                    // non-null.
                    var opening = Opening(v, true, [])!.Value;
                    return new Lornelor.Application.Features.Accounting.OpeningBalance
                    {
                        AccountId = accounts.First(a => (code.Length > 0 && Key(a.Code) == Key(code))
                            || (code.Length == 0 && Key(a.Name) == Key(v.Text("name")))).Id,
                        AccountName = code.Length > 0 ? code : v.Text("name"),
                        Amount = opening.Debit > 0 ? opening.Debit : opening.Credit,
                        DebitSide = opening.Debit > 0,
                    };
                }).ToList());
            // If Prepare fails, no entry is added, so none of the openings are posted.
            if (entry.IsFailure) return "The opening balances didn't balance";
            ctx.Journal.Add(entry.Value);
            return "1 journal entry";
        });
    }

    // --- Customers and suppliers -----------------------------------------

    private async Task PlanPartiesAsync(ImportPlan plan, List<(int RowNumber, RowValues Values)> rows, bool customers, CancellationToken ct)
    {
        int count = 0;
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };

        foreach (var r in rows)
        {
            var v = r.Values;
            var errors = new List<string>();
            var name = v.Text("name");
            var phone = v.Text("phone");
            if (name.Length == 0) errors.Add("Name is empty.");
            if (customers) Registration(v.Text("registration"), errors);

            var credit = Number(v, "credit_limit", "Credit limit", errors);
            // Customers are debit-normal and suppliers credit-normal when the amount has no side.
            var openingValues = Opening(v, debitNormal: customers, errors);
            var active = ClientImport.Active(v.Text("active"), errors);

            var row = Row(r.RowNumber, name, errors);
            plan.Rows.Add(row);
            if (errors.Count > 0) continue;

            // A party goes in only when the thing that tells them apart in this
            // upload — name or code — isn't there yet.
            var duplicateName = name.Length > 0 && seenNames.Contains(name);
            // Phone acts as the party's code. It is only checked when the name isn't already a
            // repeat, and both checks ignore case.
            var duplicateCode = !duplicateName && phone.Length > 0 && seenCodes.Contains(phone);
            if (duplicateName || duplicateCode)
                { row.Status = ImportRowStatus.Skip; row.Message = $"Already here ({(duplicateName ? name : phone)})."; continue; }

            // A party is marked as seen only after it passes, so the first occurrence in the
            // upload is kept and later ones are skipped.
            seenCodes.Add(phone);
            seenNames.Add(name);
            row.Message = (openingValues?.Debit > 0 ? "Opening debit " : openingValues?.Credit > 0 ? "Opening credit " : "")
                + (openingValues is { } o ? (o.Debit > 0 ? o.Debit : o.Credit).ToString("N2") : "");
            count++;
        }

        // Saved together at the end rather than one call per party — a company's
        // whole customer list doesn't belong in two round trips apiece.
        var targetLedger = customers ? Lornelor.Domain.Seed.CoaSeed.SalesControl : Lornelor.Domain.Seed.CoaSeed.PurchasesControl;
        plan.Work.Add(ctx =>
        {
            // Merged with what's there instead of clobbering it: an import is
            // additive.
            var map = CustomerTaxMap.Load(ctx.Settings);
            foreach (var c in rows.Where(r => plan.Rows.First(p => p.RowNumber == r.RowNumber).Status == ImportRowStatus.Create))
            {
                var v = c.Values;
                // Suppliers are always "Registered". A customer with a blank Registration cell is
                // Registered if it has either an STRN or an NTN.
                var registration = customers ? Registration(v.Text("registration"), []) ?? DefaultRegistration(v.Text("strn"), v.Text("ntn")) : "Registered";
                var credit = Number(v, "credit_limit", "", []) ?? 0;
                var opening = Opening(v, customers, []);
                var ntn = Lornelor.Application.Common.FbrIdentifierTax.SanitizeNtn(v.Text("ntn"));
                var strn = Lornelor.Application.Common.FbrIdentifierTax.SanitizeStrn(v.Text("strn"));
                var anySnic = Lornelor.Application.Common.FbrIdentifierTax.SanitizeCnic(v.Text("cnic"));
                // A registered buyer without an NTN is sent by CNIC in the NTN
                // field instead.
                var cnicAsNtn = registration == "Registered" && string.IsNullOrEmpty(ntn)
                    ? Lornelor.Application.Common.FbrIdentifierTax.AsNtn(anySnic) : null;
                if (cnicAsNtn != null)
                {
                    ntn = cnicAsNtn;
                    System.Diagnostics.Trace.TraceInformation($"Imported party '{v.Text("name")}': CNIC sent as NTN.");
                }
                var cnic = cnicAsNtn != null ? "" : anySnic;
                // Phone fills both Code and Phone. Customers get the cleaned NTN/STRN; suppliers
                // get the cell text as written.
                var party = new PartyRecord(Guid.NewGuid(), v.Text("phone"), v.Text("name"), v.Text("phone"), v.Text("email"), v.Text("address"),
                    customers ? ntn : v.Text("ntn"), v.Text("province"), registration,
                    customers ? strn : v.Text("strn"), cnic, v.Text("city"),
                    credit, ClientImport.Active(v.Text("active"), []) ?? true);

                if (customers)
                {
                    ctx.Customers.Add(new Customer { Id = party.Id, CompanyId = companyId, Code = party.Code, Name = party.Name, Phone = party.Phone,
                        Email = party.Email, Address = party.Address, Ntn = party.Ntn, Province = party.Province, RegistrationType = registration, Strn = party.Strn, Cnic = party.Cnic, CreditLimit = credit, IsActive = party.IsActive });
                    // The buyer's financial province is used only when FbrBuyerRules applies to
                    // this buyer. Otherwise the business place is recorded.
                    if (v.Text("buyer_financial_province").Length > 0 && Lornelor.Application.Features.Fbr.FbrBuyerRules.Applies(registration, v.Text("ntn")))
                        CustomerTaxMap.RecordBuyerProvince(map, party.Id, v.Text("buyer_financial_province"));
                    else if (v.Text("business_place").Length > 0)
                        CustomerTaxMap.RecordBuyerProvince(map, party.Id, v.Text("business_place"));
                }
                else
                    ctx.Suppliers.Add(new Supplier { Id = party.Id, CompanyId = companyId, Code = party.Code, Name = party.Name, Phone = party.Phone,
                        Email = party.Email, Address = party.Address, Ntn = party.Ntn, Province = party.Province, RegistrationType = registration, Strn = party.Strn, Cnic = party.Cnic, CreditLimit = credit, IsActive = party.IsActive });

                // Each party's opening is also added to the sales or purchases control account.
                // The control's side is overwritten by every party posted.
                if (opening is { } o && (o.Debit != 0 || o.Credit > 0))
                {
                    var control = ctx.Control(targetLedger);
                    var mine = ctx.Account(customers ? "party-debit" : "party-credit");
                    if (o.Debit > 0)
                    { mine.OpeningDebit = o.Debit; control.OpeningDebit += o.Debit; control.OpeningControlAmount += o.Debit; control.OpeningControlSide = "Dr"; }
                    else { mine.OpeningCredit = o.Credit; control.OpeningCredit += o.Credit; control.OpeningControlAmount += o.Credit; control.OpeningControlSide = "Cr"; }
                }
            }
            // Only customers record a buyer province, so only their tax map is saved.
            if (customers) ((CustomerTaxMap)map).Save(ctx.Settings);
            return $"{count} added";
        });

        plan.Count(customers ? "customers" : "suppliers", count);
    }

    private static string? Registration(string? text, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        // Hyphens and spaces are ignored for "Unregistered", so "Un-registered" and "un
        // registered" both match. Results are always one of the three standard names.
        if (Lornelor.Application.Features.Fbr.FbrBuyerRules.IsEndConsumer(value)) return "End Consumer";
        if (value.Replace("-", "").Replace(" ", "").Equals("unregistered", StringComparison.OrdinalIgnoreCase)) return "Unregistered";
        if (value.Equals("registered", StringComparison.OrdinalIgnoreCase)) return "Registered";
        errors.Add("Registration: write Registered, Unregistered or End Consumer (or leave it empty).");
        return null;
    }

    internal static string DefaultRegistration(string strn, string ntn) =>
        string.IsNullOrWhiteSpace(strn) && string.IsNullOrWhiteSpace(ntn)
            ? "Unregistered" : "Registered";

    /// <summary>
    /// The invoice's Sale type, as FBR files it. A sheet row can leave it blank
    /// and carry a Tax rate instead — but a named sale type has to come with a
    /// rate FBR allows for it. Returns the resolved scenario, or the one a blank
    /// sale type falls back to from its tax rate.
    /// </summary>
    internal static FbrScenarioOption SaleTypeFor(string? text, ref string? taxRate, List<string> errors)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            var option = FbrScenarios.Resolve(text);
            if (option is null)
            {
                errors.Add($"Sale type \"{text.Trim()}\" isn't one of FBR's: write its code, like SN001 (standard rate) or SN006 (exempt goods).");
                // A sale type that isn't recognised still returns the first scenario, so the
                // caller always has one. The error stops the row.
                return FbrScenarios.All[0];
            }
            var allowed = FbrTaxRates.ForSaleType(option.SaleType);
            // If the sale type allows only one rate, that rate fills in a blank Tax rate.
            if (taxRate is null && allowed.Count == 1) taxRate = allowed[0];
            else if (taxRate is not null && !allowed.Contains(taxRate, StringComparer.OrdinalIgnoreCase))
                errors.Add($"FBR doesn't allow {taxRate} for {option.ScenarioId} {option.SaleType} ({string.Join(", ", allowed.Take(8))}{(allowed.Count > 8 ? " …" : "")}).");
            return option;
        }

        // Rates are compared exactly as written. Any rate not matched here falls back to SN001.
        var chosen = taxRate switch
        {
            "18%" => "SN001",
            "Exempt" => "SN006",
            "0%" => "SN007",
            _ when FbrTaxRates.ForSaleType("Goods at Reduced Rate").Contains(taxRate!) => "SN005",
            _ => "SN001",
        };
        return Lornelor.Application.Features.Fbr.FbrScenarios.Find(chosen);
    }

    // --- Products ---------------------------------------------------------

    private async Task PlanProductsAsync(ImportPlan plan, List<(int RowNumber, RowValues Values)> rows, CancellationToken ct)
    {
        foreach (var r in rows)
        {
            var v = r.Values;
            var errors = new List<string>();
            var name = v.Text("name");
            var code = v.Text("code");
            var unit = v.Text("unit");
            if (name.Length == 0) errors.Add("Product name is empty.");
            if (unit.Length == 0) errors.Add("Unit is empty.");

            var price = Number(v, "price", "Price", errors) ?? 0;
            var cost = Number(v, "cost", "Cost", errors) ?? 0;
            var openStock = Number(v, "opening_stock", "Opening stock", errors) ?? 0;

            // A blank cell means stock-controlled. Only an explicit false value turns it off.
            var stockControlled = v.Text("stock_controlled").Length == 0 || ClientImport.Active(v.Text("stock_controlled"), errors) != false;
            // The rate is locked in only when the sheet names one; a blank tax
            // rate still takes effect rather than being dropped on the floor.
            var lockIn = v.Text("tax_rate").Length > 0;
            var taxOutcome = ProductTax(v, "tax_rate", lockIn, errors);

            var row = Row(r.RowNumber, code.Length > 0 ? $"{code} {name}" : name, errors);
            plan.Rows.Add(row);
            if (errors.Count > 0) continue;

            // Rows are matched on their display name (code plus name). The current row is already
            // in the list, so the first occurrence is kept.
            if (plan.Rows.Count(x => x.Name == row.Name) > 1) { row.Status = ImportRowStatus.Skip; row.Message = $"\"{name}\" is already in this upload."; continue; }
            // A product without a code gets one built from its name. Example: "Blue Pen" becomes
            // "PRD-blue pen".
            if (existing.ProductCodes.Contains(code.Length == 0 ? $"PRD-{Key(name)}" : code)) { row.Status = ImportRowStatus.Skip; row.Message = $"Already here (code {(code.Length == 0 ? $"PRD-{Key(name)}" : code)})."; continue; }
            if (code.Length > 0 && plan.Rows.Count(x => x.Message == $"Product code {code}") > 0) { row.Status = ImportRowStatus.Skip; row.Message = $"Code {code} is repeated in this upload."; continue; }
            row.Message = $"Product code {(code.Length == 0 ? $"PRD-{Key(name)}" : code)}";

            // Validated together, once: the sheet's HS Code column (optional —
            // an invoice can still name the code) and the UoM it's sold as,
            // against what FBR's HS_UOM documents say are valid for that code.
            var hs = v.Text("hs_code");
            // The HS/UoM check runs only for rows that passed the duplicate checks. Its errors
            // turn a row already marked to add back into an error.
            if (hs.Length > 0 || v.Text("uom").Length > 0) errors.AddRange(await FbrUomMenu.Validate(db, companyId, hsUnits, hs.Length > 0 ? hs : null, v.Text("uom"), ct));
            if (errors.Count > 0) { row.Status = ImportRowStatus.Error; row.Message = string.Join(" ", errors); continue; }

            plan.Work.Add(ctx =>
            {
                // If the company has no inventory account, the product gets no inventory account.
                var parent = ctx.Accounts.FirstOrDefault(a => a.CompanyId == companyId && a.Code == CoaSeedLite.Inventory);
                var product = new Product { Id = Guid.NewGuid(), CompanyId = companyId, Code = code.Length == 0 ? $"PRD-{Key(name)}" : code, Name = name,
                    Category = v.Text("category"), Unit = unit, HsCode = hs, PurchasePrice = cost, SalePrice = price,
                    TaxRate = taxOutcome.TaxRate, SaleType = taxOutcome.SaleType, IsTaxExempt = taxOutcome.IsTaxExempt, IsAdvanceIncomeTaxApplicable = taxOutcome.IsAdvanceIncomeTaxApplicable,
                    TaxRateApprovedBy = taxOutcome.TaxRateApprovedBy, TaxRateApprovedById = taxOutcome.TaxRateApprovedById, OpeningStock = openStock,
                    AverageCost = openStock > 0 ? cost : 0, LastCost = cost, IsStockControlled = stockControlled, InventoryAccountId = parent?.Id, InventoryAccount = parent };
                ctx.Products.Add(product);
                if (openStock > 0)
                {
                    ctx.Movements().Add(new InventoryMovement
                    {
                        Id = Guid.NewGuid(), CompanyId = companyId, ProductId = product.Id, MovementDate = ParseDate(v.Text("date"), ParseDate(ctx.Settings.FiledThrough?.ToString() ?? ctx.Settings.FinancialYearStart.ToString("yyyy-MM-dd"))),
                        MovementType = InventoryMovementType.OpeningStock, Quantity = openStock, UnitCost = cost, Amount = openStock * cost,
                        AverageCostAfter = cost, DocumentNo = "Opening", CreatedAt = DateTime.UtcNow,
                    });
                }
                return "1 product";
            });
        }

        plan.Count("products", plan.Rows.Count(r => r.Status == ImportRowStatus.Create));
    }

    /// <summary>
    /// Positive is debit and negative is credit. Example: 1250 shows as "1,250.00 Dr" and -40 as
    /// "40.00 Cr".
    /// </summary>
    internal static string NetLabel(decimal net) => net == 0 ? "nil" : net > 0 ? $"{net:N2} Dr" : $"{-net:N2} Cr";
    internal static string BalanceLabel(decimal net) => net == 0 ? "nil" : net > 0 ? $"{net:N2} Dr" : $"{-net:N2} Cr";

    private sealed record PartyRecord(Guid Id, string Code, string Name, string Phone, string Email, string Address,
        string Ntn, string Province, string RegistrationType, string Strn, string Cnic, string City,
        decimal CreditLimit, bool IsActive);
}
