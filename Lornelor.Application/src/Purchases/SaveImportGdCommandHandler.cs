/*
 * Saves an import goods declaration (GD) by first saving a purchase bill through the mediator and
 * then writing the GD record that points to that bill. Handle runs a fixed order of steps:
 * permission, tenant and feature checks; checks on the figures, GD number, supplier, products and
 * letter of credit; the costing split; account and cash checks; then the bill save, and only after
 * it succeeds the GD header, lines, levies, charges and totals. The GD's extra postings and each
 * line's extra cost do not travel in the purchase command. They reach the bill save through the
 * scope opened around the mediator call. The GD needs the Id of the saved bill, so the bill must
 * be saved first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Save an Import/Purchase (GD) in one command, new or edited.
///
/// It goes through the standard purchase path by saving a purchase invoice whose line prices are the
/// declared rupee amounts; the GD's extra postings (its levies and charges) and each line's extra cost are
/// handed to that save, and the cash they take out of bank or cash accounts is checked by the cash guard first.
///
/// Edit: the GD's bill is replaced (the old bill's own entries allowed for in the cash guard), and the GD is
/// rewritten with its lines, levies and charges. A GD whose goods have had a landed cost added since is not
/// re-costed until that is cancelled.
/// </summary>
public sealed class SaveImportGdCommandHandler : IRequestHandler<SaveImportGdCommand, Result<Guid>>
{
    /// <summary>
    /// Used for every read and for the one SaveChangesAsync at the end, which writes the GD record.
    /// </summary>
    private readonly IApplicationDbContext db;
    /// <summary>
    /// Sends the create or replace purchase-invoice command that posts the bill.
    /// </summary>
    private readonly ISender mediator;
    private readonly ICurrentUserService currentUser;
    /// <summary>
    /// Its DeviceId is stamped on the GD and on every line, levy and charge created here.
    /// </summary>
    private readonly IDeviceService device;

    public SaveImportGdCommandHandler(
        IApplicationDbContext db, ISender mediator, ICurrentUserService currentUser, IDeviceService device)
    {
        this.db = db;
        this.mediator = mediator;
        this.currentUser = currentUser;
        this.device = device;
    }

    /// <summary>
    /// Returns the GD's Id. Every check that can fail runs before the bill is sent, so a rejected
    /// request stops before any save.
    /// </summary>
    public async Task<Result<Guid>> Handle(SaveImportGdCommand request, CancellationToken ct)
    {
        // The document's approval scope, around the whole save.
        using var approval = VoucherApprovals.RunDocument(request);

        // The create permission is needed even on an edit; an edit also needs CanEditPurchase.
        var w = PermissionGuard.Deny(currentUser, "CanCreatePurchase", "record import purchases");
        if (w is not null) return Result.Failure<Guid>(w);
        if (request.Id is not null)
        {
            var e = EditSteps.DenyEdit(currentUser, "CanEditPurchase", "import purchases");
            if (e is not null) return Result.Failure<Guid>(e);
        }
        // Every query below is filtered by this company Id.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        var settings = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (!settings.Features.ImportGd)
            return Result.Failure<Guid>(
                "Import Purchase (GD) is switched off: switch it on in Company Settings › Features first.");
        var gd = request.Gd;

        // The levy types are used by Check and Compute, and later to give each stored levy its
        // Treatment, looked up by the normalised levy code.
        var types = await ImportGdCosting.LevyTypesAsync(db, companyId, ct);

        // The figures are checked before any save.
        var problem = ImportGdCosting.Check(gd, types);
        if (problem is not null) return Result.Failure<Guid>(problem);
        // Duplicate numbers are matched on the trimmed number, ignoring case, so " gd-12" clashes
        // with "GD-12". Deleted and cancelled GDs are ignored, and on an edit so is the GD itself.
        var number = gd.GdNumber.Trim();
        if (await db.ImportGds.AnyAsync(g => g.CompanyId == companyId && !g.IsDeleted &&
                g.Status != ImportGdStatus.Cancelled && g.GdNumber.ToUpper() == number.ToUpper() &&
                (request.Id == null || g.Id != request.Id), ct))
            return Result.Failure<Guid>($"GD {number} is already recorded.");

        // The supplier on the GD, and product lines that are stocked goods (GDs are goods imports).
        if (await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == gd.SupplierId && s.CompanyId == companyId && !s.IsDeleted, ct) is null)
            return Result.Failure<Guid>("Choose the supplier (the exporter on the GD).");
        // Distinct ids are used so that repeated products count once. Lines for A, A and B give 2
        // ids; if only A is found, 1 != 2 and the save fails. Products that are missing, deleted
        // or belong to another company all fail this way.
        var productIds = gd.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && p.CompanyId == companyId && !p.IsDeleted).ToListAsync(ct);
        if (products.Count != productIds.Count) return Result.Failure<Guid>("An item on the GD wasn't found.");
        if (products.FirstOrDefault(p => p.IsService) is { } svc)
            return Result.Failure<Guid>($"{svc.Name} is a service: a GD's lines are goods.");

        // The LC the goods came under: same supplier, same currency.
        string? lcNo = null;
        // The letter of credit is optional. Currencies are compared trimmed and ignoring case, and
        // the LC number becomes part of the bill's narration.
        if (gd.LetterOfCreditId is { } lcId)
        {
            var lc = await db.LettersOfCredit.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == lcId && l.CompanyId == companyId && !l.IsDeleted, ct);
            if (lc is null) return Result.Failure<Guid>("Letter of credit not found.");
            if (lc.SupplierId != gd.SupplierId)
                return Result.Failure<Guid>($"LC {lc.Number} is for another supplier.");
            if (!string.Equals(lc.Currency, gd.Currency.Trim(), StringComparison.OrdinalIgnoreCase))
                return Result.Failure<Guid>($"LC {lc.Number} is in {lc.Currency}, the GD in {gd.Currency.Trim().ToUpperInvariant()}.");
            lcNo = lc.Number;
        }

        // The split holds the costing for each line and the GD totals that the rest of Handle
        // uses.
        var split = ImportGdCosting.Compute(gd, types);

        // Only codes of non-group (posting) accounts are loaded, so neither the duties source nor
        // a charge's credit account can be a group account.
        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && !a.IsGroup).Select(a => a.Code).ToListAsync(ct);
        // A duties source account is required only when something is paid to customs.
        if (split.PaidToCustoms > 0)
        {
            if (string.IsNullOrWhiteSpace(gd.DutiesPaidFromAccountCode) ||
                !accounts.Contains(gd.DutiesPaidFromAccountCode.Trim()))
                return Result.Failure<Guid>("Choose where the duties and taxes on the GD were paid from: the bank or cash, the advance a payment voucher put them in, or a payable if not paid yet.");
        }
        // Only charges with a positive amount are checked, and the first bad one is named. Charges
        // of zero are also left out when the GD is stored.
        if (gd.Charges?.FirstOrDefault(c => c.Amount > 0 && !accounts.Contains(c.CreditAccountCode.Trim())) is { } badCharge)
            return Result.Failure<Guid>($"Choose the account \"{badCharge.Description}\" is paid from or owed in.");

        var extras = ImportGdCosting.ExtraPostings(gd, split);
        var eligible = await BankAccounts.GetEligibleAsync(db, companyId, ct);
        var cash = eligible.Select(a => a.Code).ToHashSet();
        // Credits on bank or cash accounts are summed per account. Two charges crediting the same
        // bank account for 5,000 and 2,000 give one entry of 7,000.
        var cashMovement = extras.Where(l => l.CreditAmount > 0 && cash.Contains(l.AccountCode))
            .GroupBy(l => l.AccountCode).Select(g => (Code: g.Key, Amount: g.Sum(l => l.CreditAmount))).ToList();
        // Stays empty for a new GD; on an edit it holds the old bill's journal entries.
        var allowIds = new List<Guid>();

        // Falls back to the username when there is no user Id.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        ImportGd? record = null;

        if (request.Id is { } id)
        {
            record = await db.ImportGds.Include(g => g.Lines).Include(g => g.Levies).Include(g => g.Charges)
                .FirstOrDefaultAsync(g => g.Id == id && g.CompanyId == companyId && !g.IsDeleted, ct);
            if (record is null) return Result.Failure<Guid>("GD not found.");
            if (record.Status == ImportGdStatus.Cancelled)
                return Result.Failure<Guid>($"GD {record.GdNumber} is cancelled.");
            // A landed cost added since is its own record, booked against this GD's goods: the GD is not
            // re-costed until that is cancelled first.
            if (record.PurchaseInvoiceId is { } billOfOld &&
                await ImportGdChecks.LandedCostOnAsync(db, companyId, billOfOld, ct) is { } adj)
                return Result.Failure<Guid>($"Landed cost {adj} was added to GD {record.GdNumber}'s goods. Cancel it first, then change the GD.");
            // The old bill's own entries are allowed to vanish in the cash guard.
            if (record.PurchaseInvoiceId is { } bill)
                allowIds = await db.JournalEntries.AsNoTracking()
                    .Where(e => e.CompanyId == companyId && !e.IsDeleted &&
                        e.ReferenceType == DocumentReferenceType.PurchaseInvoice && e.ReferenceId == bill)
                    .Select(e => e.Id).ToListAsync(ct);
        }

        // The guard is skipped when there is no cash credit and no old entries to allow for. It is
        // checked at the GD date with the old bill's entries excluded, so an edit is not counted
        // twice.
        if ((cashMovement.Count > 0 || allowIds.Count > 0) &&
            await CashGuard.CheckAsync(db, companyId, gd.GdDate, cashMovement, ct, allowIds) is { } guard)
            return Result.Failure<Guid>(guard);

        // PKR and RS count as the home currency, so the bill gets no foreign currency and an
        // exchange rate of 0.
        var currency = gd.Currency.Trim().ToUpperInvariant();
        // Each line's unit price is its declared rupees divided by its quantity, so the bill's
        // line total comes back to the declared amount: 3 units declared at 150,000 rupees are
        // billed at 50,000 each. The narration reads "GD 123" or "GD 123, LC 45".
        var req = new CreatePurchaseInvoiceCommand(
            gd.SupplierId,
            split.Lines.Select(l => new DocumentLineInput(
                l.Input.ProductId, l.Input.Quantity, l.DeclaredRupees / l.Input.Quantity,
                null, 0, 0, l.Input.Unit, null, null, null, null, null, null,
                l.Input.Description, l.Input.BatchNo, l.Input.ExpiryDate, null)).ToList(),
            null, 0, gd.GdDate.Date, gd.SupplierInvoiceNumber, null,
            $"GD {number}{(lcNo == null ? "" : $", LC {lcNo}")}",
            null,
            currency == "PKR" || currency == "RS" ? null : currency,
            currency == "PKR" || currency == "RS" ? 0 : gd.ExchangeRate,
            gd.WarehouseId, null, null, null, null);

        // The bill is saved (or replaced) with the GD's extra postings; the cash guard was checked above.
        Result<PurchaseDocumentDto> readBack;
        // The extra costs are listed in split.Lines order, the same order the bill's lines were
        // built in, so each extra cost lines up with its bill line by position.
        using (CashGuard.CheckedByCaller())
        using (ImportGdWork.Run(new ImportGdWork.Context(split.Lines.Select(l => l.Extra).ToList(), extras)))
        {
            // An existing GD's bill is replaced. A new GD, or an edited one with no bill yet, gets
            // a newly created bill.
            readBack = record?.PurchaseInvoiceId is { } first
                ? await mediator.Send(new ReplacePurchaseInvoiceCommand(first, req), ct)
                : await mediator.Send(req, ct);
        }
        if (readBack.IsFailure)
            return Result.Failure<Guid>(readBack.Error);

        // An edited GD keeps its loaded, tracked record; only a new GD is constructed here.
        record ??= new ImportGd(companyId, device.DeviceId, userId);
        record.SetHeader(
            number, gd.GdDate, ImportGdKind.Purchase, gd.SupplierId,
            gd.LetterOfCreditId, gd.WarehouseId, currency,
            gd.ExchangeRate, gd.DeliveryTerms, gd.DutiesPaidFromAccountCode ?? "", userId);
        // The importer type comes from company settings, not from the request.
        record.SetShipment(gd.IgmNumber, gd.IndexNumber, gd.BlAwbNumber, gd.BlAwbDate, gd.VesselFlight,
            gd.PortOfShipment, gd.CustomsOffice, gd.ClearingAgent, gd.CprNumber, gd.CprDate,
            gd.FinancialInstrumentNumber, gd.SupplierInvoiceNumber, gd.SupplierInvoiceDate, gd.CustomsRemarks,
            gd.Notes, settings.Import.ImporterType, userId);
        var lines = new List<ImportGdLine>();
        var levies = new List<ImportGdLevy>();
        // Lines are numbered from 1 in split order. Each line's levies carry that line's Id and
        // number, drop zero amounts, and store the normalised code with the type's treatment.
        for (var i = 0; i < split.Lines.Count; i++)
        {
            var c = split.Lines[i];
            var inp = c.Input;
            var line = new ImportGdLine(record.Id, i + 1, inp.ProductId, inp.HsCode, inp.Description,
                inp.Quantity, inp.Unit, inp.WeightKg, inp.DeclaredUnitPriceForeign, c.DeclaredForeign,
                c.DeclaredRupees, inp.AssessedUnitPriceForeign, c.AssessedRupees,
                inp.SroText, inp.BatchNo, inp.MfgDate, inp.ExpiryDate, device.DeviceId, userId);
            line.SetCosting(c.OwnDuties, c.ChargesShare, c.LandedCost, c.UnitCost);
            lines.Add(line);
            var lineNo = i + 1;
            levies.AddRange(inp.Levies.Where(v => v.Amount != 0).Select(v => new ImportGdLevy(record.Id, line.Id, lineNo,
                ImportGdCosting.Code(v.Code), v.RatePercent, v.Amount, types[ImportGdCosting.Code(v.Code)].Treatment, device.DeviceId, userId)));
        }
        // Levies on the GD as a whole have no line Id and line number 0.
        levies.AddRange((gd.GdLevies ?? Array.Empty<ImportGdLevyInput>()).Where(v => v.Amount != 0)
            .Select(v => new ImportGdLevy(record.Id, null, 0, ImportGdCosting.Code(v.Code), v.RatePercent,
                v.Amount, types[ImportGdCosting.Code(v.Code)].Treatment, device.DeviceId, userId)));
        var charges = (gd.Charges ?? Array.Empty<ImportGdChargeInput>()).Where(c => c.Amount > 0)
            .Select(c => new ImportGdCharge(record.Id, c.Description, c.Amount, c.CreditAccountCode,
                c.Spread, c.Reference, device.DeviceId, userId)).ToList();
        // The loaded lines, levies and charges are replaced by the new sets, which is why the edit
        // path loads them with Include.
        record.ReplaceDetails(lines, levies, charges, userId);
        record.SetTotals(split.DeclaredForeign, split.DeclaredRupees, split.AssessedRupees,
            split.StockDuties, split.InputSalesTax, split.AdvanceIncomeTax, split.ChargesTotal,
            split.PaidToCustoms, userId);

        // The GD is linked to the Id of the bill as read back from the save.
        record.LinkBill(readBack.Value!.Id, userId);
        // An edited record is already tracked from its load, so only a new one is added.
        if (request.Id is null) db.ImportGds.Add(record);
        await db.SaveChangesAsync(userId, ct);
        return Result.Success(record.Id);
    }
}
