// The second copy that stood in ImportPlanner.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
namespace Lornelor.Application.Features.Import;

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

                // The parent's path is found by looking up its id again in byPath. Either way the
                // group's own name ends the path, as pass two writes it.
                var full = parent is null ? $"{ChartImport.Heads(head)}/{name}" : $"{byPath.First(kv => kv.Value == parent).Key}/{name}";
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
            var parentId = head.Length == 0 ? null : byPath.GetValueOrDefault(Key(ChartImport.Heads(head)));
            if (head.Length > 0 && parentId is null) errors.Add($"Head \"{head}\" couldn't be resolved — create the group first or check its spelling.");

            var row = Row(rowNumber, name, errors);
            plan.Rows.Add(row);
            if (errors.Count > 0) return;

            // The code decides a duplicate when there is one. The name is checked only for rows
            // without a code.
            var duplicateCode = code.Length > 0 && existing.AccountCodes.Contains(code);
            var duplicateName = code.Length == 0 && existing.AccountNames.Contains(name);
            if (duplicateCode || duplicateName) { row.Status = ImportRowStatus.Skip; row.Message = $"Account \"{(duplicateCode ? code : name)}\" already exists."; return; }

            // With a Type column and no Head, the type names where the account goes.
            row.Message = $"Add under {ChartImport.Heads(head)?.Split('/').Last() ?? v.Text("type")}";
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

        // Pass two: a group under a nested head has the group that head names as
        // its parent, and its path follows from that head.
        plan.Work.Add(ctx =>
        {
            foreach (var (group, full, head) in pending)
            {
                // The parent is found again at commit from a nested head, which replaces the parent
                // set while planning. Example: head "Assets/Current" with name "Cash" gives parent
                // head "Assets/Current" and the path Heads("Assets/Current")/Cash.
                var parentHead = head.Contains('/') ? head : "";
                group.ParentId = parentHead.Length == 0 ? null : byPath.GetValueOrDefault(Key(ChartImport.Heads(parentHead)));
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
            var amount = Opening(v, debitNormal: true, errors, debitKey: "debit", creditKey: "credit");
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
                // A heading account carries no balance, so its row reports that nothing changed and
                // leaves the rows marked Create, which the opening journal is built from.
                if (account.Type == AccountType.Heading) { row.Status = ImportRowStatus.Skip; return "0 — nothing changed"; } // a heading carries no balance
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
                    var opening = Opening(v, true, [], debitKey: "debit", creditKey: "credit")!.Value;
                    return new Lornelor.Application.Features.Accounting.OpeningBalance
                    {
                        AccountId = (accounts.FirstOrDefault(a => (code.Length > 0 && Key(a.Code) == Key(code))
                            || (code.Length == 0 && Key(a.Name) == Key(v.Text("name"))))
                            ?? accounts.First(a => code.Length == 0 && (Key(a.Name).Contains(Key(v.Text("name"))) || Key(v.Text("name")).Contains(Key(a.Name))))).Id,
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
        // The parties already in the books count as seen, so importing the same list again
        // adds none of them twice.
        foreach (var p in customers ? await db.Customers.Where(c => c.CompanyId == companyId && !c.IsDeleted).Select(c => new { c.Code, c.Name }).ToListAsync(ct)
            : await db.Suppliers.Where(s => s.CompanyId == companyId && !s.IsDeleted).Select(s => new { s.Code, s.Name }).ToListAsync(ct))
        { seenCodes.Add(p.Code); seenNames.Add(p.Name); }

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

            // A party goes in only when the thing that tells them apart — name or
            // code — isn't in this upload or the books yet.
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
                // The control's amount and side are the net of its debits and credits so far.
                if (opening is { } o && (o.Debit != 0 || o.Credit > 0))
                {
                    var control = ctx.Control(targetLedger);
                    var mine = ctx.Account(customers ? "party-debit" : "party-credit");
                    if (o.Debit > 0)
                    { mine.OpeningDebit = o.Debit; control.OpeningDebit += o.Debit; }
                    else { mine.OpeningCredit = o.Credit; control.OpeningCredit += o.Credit; }
                    control.OpeningControlAmount = Math.Abs(control.OpeningDebit - control.OpeningCredit);
                    control.OpeningControlSide = control.OpeningDebit >= control.OpeningCredit ? "Dr" : "Cr";
                }
            }
            // Only customers record a buyer province, so only their tax map is saved.
            if (customers) ((CustomerTaxMap)map).Save(ctx.Settings);
            return $"{count} added";
        });

        plan.Count(customers ? "customers" : "suppliers", count);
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

