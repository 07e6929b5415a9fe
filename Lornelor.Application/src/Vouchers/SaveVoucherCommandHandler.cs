/*
 * Saves a voucher of any kind as a new one or as an edit, or holds it for approval when approval
 * levels apply. Handle and CheckOnlyAsync both begin with CheckAsync, which reads permissions, the
 * active company, any existing voucher, the posting plan, a hand-typed number and the approval
 * levels into one Checked record without writing. When levels come back, Handle stores the request
 * through VoucherApprovals and posts nothing. Otherwise it runs the cash overdraw check, then
 * adds, re-issues or modifies the voucher, posts it through VoucherPosting and writes an audit
 * entry with before and after snapshots.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

// One command handles every kind of voucher.

public sealed class SaveVoucherCommandHandler : IRequestHandler<SaveVoucherCommand, Result<SaveVoucherResult>>
{
    private readonly Lornelor.Application.Common.Interfaces.IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Built in the constructor from the same context the handler uses, so numbering, reversals and
    /// postings go through one context.
    /// </summary>
    private readonly VoucherPosting _posting;
    /// <summary>
    /// Optional; whatever is injected, including null, is passed straight to
    /// VoucherApprovals.HoldAsync.
    /// </summary>
    private readonly Notifier? _notifier;

    public SaveVoucherCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime,
        IAuditService auditService,
        Notifier? notifier = null)
    {
        _notifier = notifier;
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
        _auditService = auditService;
        // IAccountingService is not kept as a field; the handler uses it only through this
        // VoucherPosting instance.
        _posting = new VoucherPosting(context, accounting, deviceService);
    }

    // Runs every check without writing anything, so the screen can warn you before you save.
    public async Task<Result<VoucherCheckResult>> CheckOnlyAsync(SaveVoucherCommand request, CancellationToken cancellationToken)
    {
        var found = await CheckAsync(request, cancellationToken);
        // Only the error, company and levels are read here; the whole record is still passed to
        // CashCheckAsync, which needs the plan and existing voucher.
        var (error, company, _, _, _, levels, _) = found;
        if (error is not null)
            return Result.Failure<VoucherCheckResult>(error);
        string? overdrawn = null;
        // The pattern is true when levels is null or empty, so the cash check is skipped for
        // vouchers that would be held, as in Handle.
        if (levels is not { Count: > 0 })
            overdrawn = await CashCheckAsync(request, found, cancellationToken);
        if (overdrawn is not null)
            return Result.Failure<VoucherCheckResult>(overdrawn);
        // Company is non-null here because CheckAsync fills every field whenever it returns no
        // error.
        return Result.Success<VoucherCheckResult>(new VoucherCheckResult(await WarningsAsync(request, company!.Id, cancellationToken)));
    }

    public async Task<Result<SaveVoucherResult>> Handle(SaveVoucherCommand request, CancellationToken cancellationToken)
    {
        var found = await CheckAsync(request, cancellationToken);
        var (error, company, existing, plan, typedNumber, levels, heldAmount) = found;
        if (error is not null)
            return Result.Failure<SaveVoucherResult>(error);

        if (levels is { Count: > 0 })
        {
            // The conditional binds looser than ??, so with a party id the customer name is tried
            // first and the supplier name only if no customer matched; no party id gives null.
            var needs = request.PartyId is null ? null : await _context.Customers.AsNoTracking()
                    .Where(c => c.Id == request.PartyId.Value).Select(c => c.Name).FirstOrDefaultAsync(cancellationToken)
                ?? await _context.Suppliers.AsNoTracking().Where(s => s.Id == request.PartyId.Value).Select(s => s.Name)
                    .FirstOrDefaultAsync(cancellationToken);
            // Blank parts are dropped, so a party "North Store" with narration "Rent" and no payee
            // or reference gives "North Store · Rent".
            var preview = string.Join(" · ", new[] { needs, request.PayeeName, request.Narration, request.Reference }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            // The full request is serialized into the hold, with Add for a new voucher or Edit
            // plus the existing id and number.
            var hold = await VoucherApprovals.HoldAsync(_context, _notifier, _currentUser, _deviceService.DeviceId, company!.Id,
                request.Kind, request.Date, heldAmount, preview, VoucherApprovals.Serialize(request),
                existing is null ? ApprovalAction.Add : ApprovalAction.Edit, existing?.Id, existing?.VoucherNumber,
                levels, cancellationToken);
            // On this path the result carries the hold's id and an empty journal id, and its last
            // flag is true; the saving path sets it false.
            return Result.Success<SaveVoucherResult>(new SaveVoucherResult(hold.Id,
                existing is null ? "waiting for approval" : existing.VoucherNumber + ": change waiting for approval",
                Guid.Empty, heldAmount, false, true));
        }
        // Reached only when no approval level applies.
        var cash = await CashCheckAsync(request, found, cancellationToken);
        if (cash is not null)
            return Result.Failure<SaveVoucherResult>(cash);
        // The user id is preferred; the username is used only when there is no id.
        var changedBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Taken before any reversal or change so the audit entry can show the old state.
        var before = existing is null ? null : Snapshot(existing);
        Voucher voucher;
        if (existing is null)
        {
            // typedNumber is set only for new vouchers when auto-numbering is off for the kind;
            // otherwise the next number is drawn.
            var number = typedNumber ?? await _posting.NextNumberAsync(company!.Id, request.Kind, cancellationToken);
            voucher = new Voucher(company!.Id, number, request.Kind, _deviceService.DeviceId, changedBy);
            _context.Vouchers.Add(voucher);
        }
        else if (CompanyOptions.Parse(company!.SettingsJson).Locks.Reissues(LockOptions.Voucher(request.Kind)))
        {
            // Edits are off by setting, so this older one is cancelled and a new one is written in its place.
            await _posting.ReverseAsync(existing, existing.VoucherDate.Date, "cancelled: edited and re-issued", changedBy,
                cancellationToken, false);
            // The reversal above is dated on the old voucher's own date, unlike the modify branch,
            // which reverses on today's date; the old voucher is then cancelled and the
            // replacement always gets the next number.
            existing.Cancel(_dateTime.LocalNow, "Edited and re-issued", changedBy);
            var number = await _posting.NextNumberAsync(company!.Id, request.Kind, cancellationToken);
            voucher = new Voucher(company!.Id, number, request.Kind, _deviceService.DeviceId, changedBy);
            _context.Vouchers.Add(voucher);
        }
        else
        {
            // Modifying in place keeps the voucher's id and number; its earlier postings are
            // reversed on today's date before it is posted again.
            voucher = existing;
            await _posting.ReverseAsync(voucher, _dateTime.LocalNow.Date, "modified", changedBy, cancellationToken, true);
            voucher.MarkModified(changedBy);
        }

        // All three branches reach this point, so a new, re-issued or modified voucher all take
        // the request's cost centre, tag and currency before posting.
        voucher.SetCostCentre(request.CostCentreId, changedBy);
        voucher.SetTag(request.Tag, changedBy);
        voucher.SetCurrency(request.Currency, request.ExchangeRate, request.ForeignAmount, changedBy);
        // plan is non-null because CheckAsync returned no error; the returned journal id goes into
        // the audit message and the result.
        var journalId = await _posting.PostAsync(voucher, plan!, changedBy, cancellationToken);
        // A re-issue logs Update against the new voucher's id, with the cancelled voucher's
        // snapshot as the before state.
        await _auditService.LogAsync("Accounting", "Voucher", voucher.Id,
            existing is null ? AuditAction.Create : AuditAction.Update,
            existing is null
                ? $"Added {VoucherPosting.KindName(voucher.Kind).ToLowerInvariant()} {voucher.VoucherNumber} of {voucher.Amount:N2}. Journal {journalId}."
                : $"Modified {VoucherPosting.KindName(voucher.Kind).ToLowerInvariant()} {voucher.VoucherNumber} (revision {voucher.Revision}): old postings reversed, new journal {journalId}.",
            before, Snapshot(voucher), cancellationToken);
        // The fifth value is true whenever an existing voucher was edited or re-issued.
        return Result.Success<SaveVoucherResult>(new SaveVoucherResult(voucher.Id, voucher.VoucherNumber,
            journalId, voucher.Amount, existing is not null, false));
    }

    // All the checks, without writing anything: permissions, the voucher's plan, a typed number and approval levels.

    private async Task<Checked> CheckAsync(SaveVoucherCommand request, CancellationToken cancellationToken)
    {
        // Adding needs the create permission and editing needs the edit permission; Deny yields an
        // error message or null.
        var error = request.VoucherId is null
            ? PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry", "add vouchers")
            : PermissionGuard.Deny(_currentUser, "CanEditJournalEntry", "modify vouchers");
        if (error is not null)
            return new Checked(error);
        // Rejects Kind or Mode values that are outside their enums.
        if (!Enum.IsDefined(request.Kind) || !Enum.IsDefined(request.Mode))
            return new Checked("Unknown voucher type.");
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return new Checked("No active company for this account. Please sign in again.");
        Voucher? existing = null;
        if (request.VoucherId is { } voucherId)
        {
            // Lines are loaded because Snapshot and the posting read them; an id from another
            // company or a deleted voucher reads as not found.
            existing = await _context.Vouchers.Include(v => v.Lines)
                .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == company.Id && !v.IsDeleted, cancellationToken);
            if (existing is null)
                return new Checked("Voucher not found.");
            if (existing.Kind != request.Kind)
                return new Checked("A voucher can't be changed into a different type.");
            if (existing.IsCancelled)
                return new Checked($"{existing.VoucherNumber} is cancelled and can't be modified.");
            // The lock is checked against the existing voucher's date, so a voucher in a closed
            // year can't be edited.
            var editLock = await Lornelor.Application.Features.Accounting.BooksLock.CheckAsync(_context, company.Id, existing.VoucherDate, cancellationToken);
            if (editLock is not null)
                return new Checked($"{existing.VoucherNumber} is in a closed year. {editLock}");
        }

        // A null plan means error2 holds the reason.
        var (plan, error2) = await _posting.PrepareAsync(company.Id, request.Kind, request, VoucherPosting.AppliedByInvoice(existing), cancellationToken);
        if (plan is null)
            return new Checked(error2!);
        // A number typed by hand is used only when auto-numbering is off for this kind.
        string? typedNumber = null;
        // The company options are loaded only when the voucher is new and a number was typed,
        // because && stops at the first false test.
        if (existing is null && !string.IsNullOrWhiteSpace(request.VoucherNumber)
            && !(await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken)).For(request.Kind).AutoNumber)
        {
            // Trimmed before the length check, so "  JV-7  " is stored and compared as "JV-7".
            typedNumber = request.VoucherNumber.Trim();
            if (typedNumber.Length > 40)
                return new Checked("A voucher number can be up to 40 characters.");
            // Deleted vouchers keep their numbers, so the query filters are ignored here.
            if (await _context.Vouchers.IgnoreQueryFilters()
                .AnyAsync(v => v.CompanyId == company.Id && v.Kind == request.Kind && v.VoucherNumber == typedNumber, cancellationToken))
                return new Checked($"{typedNumber} is already used (or was used by a deleted voucher). Type another number.");
        }
        // A journal's amount is the sum of its debits; every other kind has a single amount.
        var heldAmount = request.Kind == VoucherKind.Journal ? plan.JournalLines.Sum(l => l.Debit) : plan.Amount;
        // For an edit the larger of the new and old amounts is checked, so cutting a 10,000
        // voucher to 2,000 is still judged at 10,000.
        var levels = await VoucherApprovals.LevelsNeededAsync(_context, _currentUser, company.Id, request.Kind,
            existing is null ? heldAmount : Math.Max(heldAmount, ApprovalRules.AmountOf(existing)),
            existing is null ? ApprovalAction.Add : ApprovalAction.Edit, cancellationToken);
        // A failed check sets only Error; every other field keeps its default.
        return new Checked(null, company, existing, plan, typedNumber, levels, heldAmount);
    }

    private sealed record Checked(string? Error, Lornelor.Domain.Entities.Company? Company = null, Voucher? Existing = null,
        VoucherPosting.Plan? Plan = null, string? TypedNumber = null,
        IReadOnlyList<ApprovalLevel>? Levels = null, decimal HeldAmount = 0m);

    // Checks that the voucher doesn't overdraw any cash or bank account on its date.
    private async Task<string?> CashCheckAsync(SaveVoucherCommand request, Checked found, CancellationToken cancellationToken)
    {
        // Callers come here only after CheckAsync returned no error, so Plan is set.
        var plan = found.Plan!;
        var existing = found.Existing;
        // Each entry is a ledger code and a change where a positive amount means money leaving
        // that ledger.
        var lines = new List<(string Ledger, decimal Delta)>();
        if (request.Kind == VoucherKind.Journal)
        {
            // A credit of 500 to a bank line gives +500; every journal line is passed and
            // CashGuard decides which ledgers to check.
            lines.AddRange(plan.JournalLines.Select(l => (l.Account.Code, l.Credit - l.Debit)));
        }
        else if (request.Kind == VoucherKind.Transfer)
        {
            // Money leaves the cash or bank account and comes into the other account by the same
            // amount.
            lines.AddRange([(plan.CashBank!.Code, plan.Amount), (plan.OtherAccount!.Code, -plan.Amount)]);
        }
        else if (plan.CashBank is { } cash)
        {
            // Money leaves the cash or bank account on a payment and comes into it otherwise.
            lines.Add((cash.Code, (request.Kind == VoucherKind.Payment ? 1 : -1) * plan.NetCash));
        }

        // The voucher's own earlier postings are left out, so an edit isn't counted against itself.
        var ignore = new[] { existing?.JournalEntryId, existing?.ReversalJournalEntryId }.OfType<Guid>().ToList();
        // OfType drops the nulls, so a new voucher passes an empty ignore list; kinds with no cash
        // or bank account pass no lines.
        return await Lornelor.Application.Features.Accounting.CashGuard.CheckAsync(_context, found.Company!.Id, plan.Date, lines, cancellationToken, ignore);
    }

    // Things that save but deserve a warning: a cheque number already used on another voucher from the same bank.
    private async Task<IReadOnlyList<string>> WarningsAsync(SaveVoucherCommand request, Guid companyId, CancellationToken cancellationToken)
    {
        // Warnings apply only to cheque payments or transfers that name a bank account and have a
        // non-blank reference.
        var found = new List<string>();
        if (request.Kind is VoucherKind.Payment or VoucherKind.Transfer
            && request.PaymentMethod == VoucherPaymentMethod.Cheque
            && request.CashBankAccountId is { } bankId
            && !string.IsNullOrWhiteSpace(request.Reference))
        {
            // Matching is trimmed and lower-cased, so "CHQ 001 " clashes with "chq 001"; deleted
            // and cancelled vouchers, and the voucher being edited, are left out.
            var typedNumber = request.Reference.Trim().ToLower();
            var clashing = await _context.Vouchers.AsNoTracking().Where(v =>
                    v.CompanyId == companyId && !v.IsDeleted && !v.IsCancelled
                    && v.CashBankAccountId == bankId
                    && (v.Kind == VoucherKind.Payment || v.Kind == VoucherKind.Transfer)
                    && v.PaymentMethod == VoucherPaymentMethod.Cheque
                    && v.Reference != null && v.Reference.Trim().ToLower() == typedNumber
                    && (request.VoucherId == null || v.Id != request.VoucherId))
                .OrderBy(v => v.VoucherDate).Select(v => new { v.VoucherNumber, v.VoucherDate }).ToListAsync(cancellationToken);
            // All clashes go into one warning, listed oldest first with dates as dd-MM-yyyy.
            if (clashing.Count > 0)
                found.Add($"Cheque {request.Reference.Trim()} from this bank is already on " +
                          $"{string.Join(", ", clashing.Select(o => $"{o.VoucherNumber} ({o.VoucherDate:dd-MM-yyyy})"))}. " +
                          "A cheque number is normally used once.");
        }

        // An empty list means the voucher has nothing to warn about.
        return found;
    }

    // What an edit changed, and what it was before, is kept so that someone can be shown both.
    internal static object Snapshot(Voucher v) => new
    {
        v.VoucherNumber,
        v.Kind,
        v.Mode,
        v.VoucherDate,
        v.Party,
        v.CustomerId,
        v.SupplierId,
        v.AccountId,
        v.CashBankAccountId,
        v.Amount,
        v.Reference,
        v.Narration,
        v.JournalEntryId,
        v.Revision,
        Lines = v.Lines.OrderBy(l => l.LineNumber)
            .Select(l => new
            {
                l.DocumentNumber, l.SalesInvoiceId, l.PurchaseInvoiceId,
                l.AccountCode, l.Amount, l.DebitAmount, l.CreditAmount, l.Narration,
            }).ToList(),
    };
}
