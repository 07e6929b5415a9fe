using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Invoicing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The printable picture of a voucher: everything on the page, by the register number. The
/// voucher detail supplies the header figures; the lines come from the journal the voucher
/// posted, each with its own description. When the voucher row carries no journal link, the
/// latest non-reversal journal that references it is used instead.
/// </summary>
public sealed class GetVoucherPrintQueryHandler(IApplicationDbContext context, IMediator mediator) : IRequestHandler<GetVoucherPrintQuery, Result<VoucherPrintDto>>
{
    public async Task<Result<VoucherPrintDto>> Handle(GetVoucherPrintQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<VoucherPrintDto>();

        var detail = await mediator.Send(new GetVoucherByIdQuery(request.VoucherId), cancellationToken);
        if (detail.IsFailure) return Result.Failure<VoucherPrintDto>(detail.Error);
        var v = detail.Value!;

        var voucher = await context.Vouchers.AsNoTracking().FirstAsync(x => x.Id == v.Id, cancellationToken);

        // The header (party, cash/bank account, method) comes from the register row
        // itself — the detail carries only ids.
        var header = (await mediator.Send(new GetVouchersQuery(v.Kind, v.VoucherNumber, Take: 500), cancellationToken)).Value?.FirstOrDefault(s => s.Id == v.Id);

        IReadOnlyList<VoucherPrintLineDto> lines = [];
        // A voucher with no journal link falls back to the newest journal that references it,
        // skipping entries whose description starts with "Reversal" so that a reversing entry's
        // lines are never printed.
        var journalId = voucher.JournalEntryId
            ?? await context.JournalEntries.AsNoTracking()
                .Where(j => j.CompanyId == companyId && j.ReferenceId == v.Id && !j.Description.StartsWith("Reversal"))
                .OrderByDescending(j => j.CreatedOn)
                .Select(j => (Guid?)j.Id)
                .FirstOrDefaultAsync(cancellationToken);
        if (journalId is { } jid)
        {
            // Lines are ordered by largest debit first. Lines with equal debits come back in no
            // fixed order. With no journal found, the list stays empty.
            lines = await context.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == jid)
                .OrderByDescending(l => l.DebitAmount)
                .Select(l => new VoucherPrintLineDto(l.AccountCode, l.AccountName, l.Description, l.DebitAmount, l.CreditAmount))
                .ToListAsync(cancellationToken);
        }

        // Whoever prepared it: the user's full name, else the username, else the raw creator.
        var preparedBy = voucher.CreatedBy;
        // CreatedBy is looked up as a user only when it parses as a Guid. Otherwise, or when no
        // user matches, the raw value is printed.
        if (Guid.TryParse(voucher.CreatedBy, out var userId))
        {
            preparedBy = await context.Users.AsNoTracking().Where(u => u.Id == userId)
                .Select(u => new { u.FullName, u.Username }).FirstOrDefaultAsync(cancellationToken) is { } u
                ? (string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName)
                : preparedBy;
        }

        // The other side's block: where they are, their number, their balance and print name.
        // A customer is tried first; when none is found, the supplier is. <c>Balance</c> is the
        // ledger figure as of now.
        string? address = null, phone = null, ntn = null, printName = null;
        decimal? balance = null;
        // A customer is tried unless the voucher is marked for a supplier. A missing customer id
        // or row falls through to the supplier lookup.
        if (voucher.Party != VoucherParty.Supplier && voucher.CustomerId is { } customerId
            && await context.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == customerId, cancellationToken) is { } c)
        {
            address = Joined(c.Address, c.City);
            phone = c.Phone;
            // For customers, the NTN falls back to the CNIC when it is null. Suppliers have no
            // such fallback.
            ntn = c.NTNCNIC ?? c.Cnic;
            balance = c.OutstandingBalance;
            printName = c.PrintName;
        }
        else if (voucher.SupplierId is { } supplierId
            && await context.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplierId, cancellationToken) is { } s)
        {
            address = s.Address;
            phone = s.Phone;
            ntn = s.NTNCNIC;
            balance = s.OutstandingBalance;
            printName = s.PrintName;
        }

        return Result.Success(new VoucherPrintDto(
            v.VoucherNumber,
            v.Kind,
            v.Mode,
            v.VoucherDate,
            printName ?? header?.PartyName ?? string.Empty,   // the override takes the print-line slot.
            header?.CashBankName,
            v.PaymentMethod,
            v.Reference,
            v.Narration,
            v.Amount,
            AmountInWords.Rupees(v.Amount),
            lines,
            v.Allocations,
            v.Unapplied,
            preparedBy,
            v.IsCancelled,
            v.CancelReason,
            v.Revision,
            address, phone, ntn, balance,
            v.ChequeDate,
            v.ChequeBank,

            // The fiscal slip: sales tax, the reversal date, and the withholding note.
            v.SalesTax,
            v.ReverseOn,
            WithholdingNoteOf(v.Withholding, v.WithholdingSection, v.WithholdingExemption, v.PayeeAtlStatus, v.PayeeAtlCheckedAt, v.PayeeAtlListDate,
                v.SalesTaxWithheld, v.SalesTaxWithholdingBasis)));
    }

    // The slip's language, in one place: what was withheld and under which section, or the
    // saved reason on a rate certificate; and the filer's condition, as the slip prints it.
    /// <summary>The withholding line the slip prints — withheld, or the saved rate-certificate reason.</summary>
    private static string? WithholdingNoteOf(decimal withholding, string? section, string? exemption, string? atlStatus,
        DateTime? checkedAt, DateTime? listDate, decimal salesTaxWithheld = 0, string? salesTaxBasis = null)
    {
        var notes = new List<string>();
        if (withholding > 0)
            notes.Add($"Income tax withheld {withholding:N2}{(string.IsNullOrEmpty(section) ? "" : $" u/s {WhtSection.CodeOf(section)}")}");
        else if (!string.IsNullOrEmpty(exemption))
            notes.Add($"No income tax withheld: {exemption}");

        var atl = PayeeAtl.Text(atlStatus, checkedAt, listDate);
        if (atl is not null) notes.Add(atl);

        if (salesTaxWithheld > 0)
            notes.Add($"Sales tax withheld {salesTaxWithheld:N2} u/s 3(7){(salesTaxBasis is { Length: > 0 } b ? $": {b.TrimEnd('.')}" : "")}");

        // Notes are joined with " · ". Null means the slip prints no withholding line.
        return notes.Count == 0 ? null : string.Join(" · ", notes);
    }

    private static string? Joined(params string?[] parts)
    {
        // Blank parts are dropped and the rest trimmed, so (" 12 Mall Rd ", "") gives "12 Mall
        // Rd". All blank gives null, not "".
        var joined = string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        return joined.Length == 0 ? null : joined;
    }
}
