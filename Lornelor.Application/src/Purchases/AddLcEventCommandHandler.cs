/*
 * Records a letter-of-credit event and books it: a margin deposit or LC charges move money from a
 * bank or cash account into an LC asset account, while retirement pays the LC's supplier, drawing
 * on the remaining margin before the bank. The handler checks permission, company, amount, the
 * open LC and the chosen account, then builds balanced journal lines for the event kind. Changes
 * are saved once before the journal entry is posted and again after the new event is appended to
 * the LC's JSON event list, with the entry Id stored on it.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Manufacturing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Records the events a letter of credit accrues: the <b>margin</b> the bank holds
/// as security (the company's asset until the goods arrive), the LC's own
/// <b>charges</b> (carried towards landed cost), and <b>retirement</b> — the
/// day the bank pays the supplier. Paying the supplier on behalf of the LC uses the
/// margin first.
/// </summary>
public sealed class AddLcEventCommand : IRequest<Result>, IPostsToBooks
{
    public Guid LcId { get; set; }
    public LcEventKind Kind { get; set; } = LcEventKind.Charges;
    public DateTime Date { get; set; } = DateTime.Today;

    /// <summary>Total moved through the bank account.</summary>
    public decimal Amount { get; set; }

    /// <summary>The bank or cash account it moved through.</summary>
    public Guid? AccountId { get; set; }

    /// <summary>Retirement only: the bill being paid — must belong to the LC's supplier.</summary>
    public Guid? BillId { get; set; }

    public string? Note { get; set; }

    /// <summary>Date that money moves — the posting record's date.</summary>
    public DateTime? PostingDate => Date;
}

public sealed class AddLcEventCommandHandler : IRequestHandler<AddLcEventCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public AddLcEventCommandHandler(
        IApplicationDbContext db,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    /// <summary>
    /// Any failed check returns a failed Result before anything is saved; journal posting errors of
    /// the two caught exception types also come back as a failed Result rather than being thrown.
    /// </summary>
    public async Task<Result> Handle(AddLcEventCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "record LC payments") is { } denied)
            return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        if (request.Amount <= 0) return Result.Failure("Enter the amount.");

        // The lookup is limited to the current company and skips soft-deleted LCs, so another
        // company's LC Id reads as not found.
        var lc = await _db.LettersOfCredit.FirstOrDefaultAsync(
            l => l.Id == request.LcId && l.CompanyId == companyId && !l.IsDeleted, ct);
        if (lc is null) return Result.Failure("LC not found.");
        if (lc.Status != LcStatus.Open)
            return Result.Failure($"LC {lc.Number} is closed.");

        // A null AccountId matches no eligible account and fails here.
        var accounts = await BankAccounts.GetEligibleAsync(_db, companyId, ct);
        var account = accounts.FirstOrDefault(a => a.Id == request.AccountId);
        if (account is null) return Result.Failure("Choose the bank or cash account.");

        // The DTO supplies the existing events, which are copied, appended to and written back,
        // and MarginLeft, which is read on retirement.
        var dto = LcStore.ToDto(lc);
        var events = dto.Events.ToList();

        var userId = _currentUser.UserId?.ToString();
        // Falls back to the username when there is no user Id.
        var user = userId ?? _currentUser.Username;
        await _accounting.EnsureDefaultAccountsAsync(companyId, user, ct);

        var lcLabel = $"LC {lc.Number} ({lc.SupplierName})";
        var journalLines = new List<JournalLineRequest>();

        // Only money moved *to the supplier* comes off the margin.
        var supplierPays = request.Amount;
        // Stays zero for margin and charges; only retirement sets it, and it is stored on the
        // event either way.
        var fromMargin = 0m;
        SupplierPayment? payment = null;
        PurchaseInvoice? bill = null;

        switch (request.Kind)
        {
            // Debits the LC Margin asset for the full amount; the bank credit is added below
            // because supplierPays still equals Amount.
            case LcEventKind.Margin:
                journalLines.Add(new JournalLineRequest(
                    await ManufacturingAccounts.EnsureAsync(_db, companyId, "LC Margin",
                        LcAccounts.Groups, AccountType.Asset, _device.DeviceId, user, ct),
                    request.Amount, 0m, $"Margin — {lcLabel}"));
                break;

            // Debits an asset held for landed cost and puts the trimmed note, if any, in the line
            // text.
            case LcEventKind.Charges:
                journalLines.Add(new JournalLineRequest(
                    await ManufacturingAccounts.EnsureAsync(_db, companyId, "LC Expenses (for landed cost)",
                        LcAccounts.Groups, AccountType.Asset, _device.DeviceId, user, ct),
                    request.Amount, 0m, $"Bank charges{(string.IsNullOrWhiteSpace(request.Note) ? "" : $" ({request.Note.Trim()})")} — {lcLabel}"));
                break;

            // Any kind other than Margin or Charges takes this branch.
            default: // Retirement
                var supplier = await _db.Suppliers.FirstOrDefaultAsync(
                    s => s.Id == lc.SupplierId, ct);
                if (supplier is null) return Result.Failure("The LC's supplier is gone.");

                // The bill is optional, but if given it must belong to this company and to the
                // LC's supplier and must not be deleted.
                if (request.BillId is Guid retiredBillId)
                {
                    bill = await _db.PurchaseInvoices.FirstOrDefaultAsync(
                        b => b.Id == retiredBillId && b.CompanyId == companyId
                             && b.SupplierId == supplier.Id && !b.IsDeleted, ct);
                    if (bill is null) return Result.Failure("That bill isn't this supplier's.");
                }

                // The margin pays the supplier first.
                fromMargin = Math.Min(Math.Max(0, dto.MarginLeft), request.Amount);
                supplierPays = request.Amount - fromMargin;

                // Throws if the company row is missing; the company issues the payment number.
                var niceCompany = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
                // The payment, the bill payment and the supplier balance change all use the full
                // amount, whatever share the margin covered.
                payment = new SupplierPayment(companyId, niceCompany.GetNextPaymentNumber(), supplier.Id,
                    request.Amount, request.Date, $"LC {lc.Number} retired",
                    _device.DeviceId, user);
                if (bill is not null)
                {
                    payment.LinkInvoice(bill.Id);
                    bill.RecordPayment(request.Amount, user);
                }
                supplier.AdjustBalance(-request.Amount, user);
                _db.SupplierPayments.Add(payment);

                // Debits the fixed account code for the full amount; with the margin and bank
                // credits below, the entry balances (1000 = 300 + 700).
                journalLines.Add(new JournalLineRequest(
                    "2101001", request.Amount, 0m, $"Supplier paid on retirement — {lcLabel}"));
                if (fromMargin > 0)
                {
                    journalLines.Add(new JournalLineRequest(
                        await ManufacturingAccounts.EnsureAsync(_db, companyId, "LC Margin",
                            LcAccounts.Groups, AccountType.Asset, _device.DeviceId, user, ct),
                        0m, fromMargin, $"Margin used — {lcLabel}"));
                }
                break;
        }

        // Only the part leaving the bank or cash account is checked for available funds and
        // credited to it.
        if (supplierPays > 0)
        {
            var cashError = await CashGuard.CheckAsync(
                _db, companyId, request.Date, new List<(string, decimal)> { (account.Code, supplierPays) }, ct);
            if (cashError is not null)
                return Result.Failure(cashError);
            journalLines.Add(new JournalLineRequest(
                account.Code, 0m, supplierPays, $"{request.Kind} — {lcLabel}"));
        }

        // Saves the payment, bill and supplier changes and any accounts created above before the
        // entry is posted.
        await _db.SaveChangesAsync(user, ct);

        Guid entryId;
        try
        {
            // Retirement is posted against the payment's Id and number; margin and charges are
            // posted against the LC's.
            entryId = await _accounting.PostJournalEntryAsync(
                companyId, request.Date.Date,
                request.Kind == LcEventKind.Retirement ? JournalEntryType.PurchaseOrder : JournalEntryType.FinancialAdjustment,
                $"{request.Kind} — {lcLabel}", journalLines,
                request.Kind == LcEventKind.Retirement ? DocumentReferenceType.LcRetirement : DocumentReferenceType.LcCharge,
                payment?.Id ?? lc.Id, payment?.DocumentNumber ?? lc.Number, user, ct);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            return Result.Failure(ex.Message);
        }

        payment?.SetJournalEntry(entryId, user);

        // The event keeps the journal entry, payment, bill and margin used, so the LC's later
        // margin figure can reflect this retirement.
        events.Add(new LcEvent(
            Guid.NewGuid(), request.Kind, request.Date.Date, request.Amount,
            account.Id, request.Note, entryId, payment?.Id, bill?.Id, fromMargin));
        lc.SetEvents(System.Text.Json.JsonSerializer.Serialize(events), user);

        // This second save stores the updated event list and the payment's journal link.
        await _db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
