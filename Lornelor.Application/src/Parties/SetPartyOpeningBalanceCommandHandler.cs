using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// What a customer or supplier owes (or is owed) when we start using Lornelor.
///
/// A book you carry over is really a pile of old invoices nobody wants to enter
/// one by one. This is the deal instead: <c>Debit</c> is what they owe us, <c>Credit</c> is what we
/// owe them, and you type whichever one it is over a date. The figure lands as
/// a journal against the party's subsidiary control account and the opening-balance
/// equity account; close off the equity and what is left is what the first real
/// statement says.
///
/// It is a settable figure until that close — you can come back and alter it. What keeps
/// it honest is <see cref="BooksLock"/> (books closed past the date, no) and nothing
/// else; there is no "already posted" wall here.
/// </summary>
public sealed class SetPartyOpeningBalanceCommandHandler : IRequestHandler<SetPartyOpeningBalanceCommand, Result<decimal>>
{
    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public SetPartyOpeningBalanceCommandHandler(IApplicationDbContext context, IAccountingService accounting, ICurrentUserService currentUser, IAuditService audit)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result<decimal>> Handle(SetPartyOpeningBalanceCommand request, CancellationToken cancellationToken)
    {
        // Any kind other than Customer is checked, looked up and posted as a supplier.
        var denied = PermissionGuard.Deny(_currentUser,
            request.Kind == PartyKind.Customer ? "CanEditCustomer" : "CanEditSupplier",
            "set opening balances");
        if (denied is not null) return Result.Failure<decimal>(denied);

        // No quietly-null back door: the saved row is always under an explicit
        // company, and this is the same rule the rest of the money module runs by.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null) return TenantScope.MissingCompany<decimal>();

        // Rounding to cents happens before the sign checks, so a stray fraction like 0.004 becomes
        // zero and can't make an entry count as both sides. Math.Round's default rounds midpoints
        // to even, so 2.345 becomes 2.34.
        var debit = Math.Round(request.Debit, 2);
        var credit = Math.Round(request.Credit, 2);
        if (debit < 0 || credit < 0)
            return Result.Failure<decimal>("Amounts can't be negative.");
        if (debit > 0 && credit > 0)
            return Result.Failure<decimal>("Enter the opening balance as a debit or a credit, not both.");

        // A figure dated inside a closed range would land in a period already
        // signed off. Refuse it, and name the closing that owns the date.
        var closed = await BooksLock.CheckAsync(_context, company.Id, request.AsOf, cancellationToken);
        if (closed is not null) return Result.Failure<decimal>(closed);

        // The party, pinned to this company, and the name and code the lines are
        // booked against later. A figure is always against a specific party; the
        // unallocated bucket has nobody to belong to.
        Customer? customer = null;
        Supplier? supplier = null;
        string name;
        string code;
        if (request.Kind == PartyKind.Customer)
        {
            customer = await _context.Customers.FirstOrDefaultAsync(
                c => c.Id == request.PartyId && c.CompanyId == company.Id && !c.IsDeleted, cancellationToken);
            if (customer is null) return Result.Failure<decimal>("Customer not found.");
            (name, code) = (customer.Name, customer.Code);
        }
        else
        {
            supplier = await _context.Suppliers.FirstOrDefaultAsync(
                s => s.Id == request.PartyId && s.CompanyId == company.Id && !s.IsDeleted, cancellationToken);
            if (supplier is null) return Result.Failure<decimal>("Supplier not found.");
            (name, code) = (supplier.Name, supplier.Code);
        }

        // The acting user is recorded by id when there is one, otherwise by username. The same
        // value goes on the balance change, the save and the journal.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The subsidiary accounts exist from the first company setup; this just
        // makes sure an old database is walked forward before we post against them.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        // What is already there, and the net it amounts to.
        var existing = await PartyOpenings.EntriesAsync(_context, company.Id, request.Kind, request.PartyId, cancellationToken);
        // The third item of each entry is taken as its signed amount. With no entries the current
        // net is zero, and that zero picks the first-time journal description.
        var current = existing.Sum(e => e.Item3);

        // The net is signed with debit positive. Say 500 Dr is already there and the new figure is
        // 200 Cr: wanted is -200, change is -700, and only that -700 is posted.
        var wanted = debit - credit;
        var change = wanted - current;
        // An unchanged figure returns before anything is saved, posted or logged, so sending the
        // same amount again leaves no trace.
        if (change == 0m)
            return Result.Success(wanted);

        // The subledger moves by the change, not by the new figure.
        // A figure where the party owes us is a receivable (positive); where we
        // owe them, a payable (negative).
        customer?.AdjustBalance(change, userId);
        // The supplier gets the opposite sign. A new 300 Cr figure gives a change of -300, so the
        // supplier's balance rises by 300.
        supplier?.AdjustBalance(-change, userId);

        await _context.SaveChangesAsync(userId, cancellationToken);

        // Both journal lines carry the same absolute change, so the entry balances whichever side
        // it falls on.
        var controlCode = PartyOpenings.ControlCode(request.Kind);
        var word = request.Kind == PartyKind.Customer ? "customer" : "supplier";

        // Debit the party's control, credit the opening-balance equity (the other
        // way round when the change is a credit).
        var lines = change > 0
            ? new List<JournalLineRequest>
            {
                new(controlCode, change, 0, name),
                new("3101005", 0, change, $"Opening balance of {word} {name}")
            }
            : new List<JournalLineRequest>
            {
                new("3101005", -change, 0, $"Opening balance of {word} {name}"),
                new(controlCode, 0, -change, name)
            };
        // Only the change is posted, referenced to the party and dated where the
        // figure is dated.
        await _accounting.PostJournalEntryAsync(
            company.Id, request.AsOf.Date, JournalEntryType.OpeningBalance,
            current == 0m ? $"Opening balance — {word} {name} ({code})" : $"Opening balance changed — {word} {name} ({code})",
            lines,
            DocumentReferenceType.PartyOpeningBalance, request.PartyId, code,
            userId, cancellationToken);

        // The audit keeps the net before and after, not the posted change. The change is their
        // difference.
        await _audit.LogAsync("Parties", request.Kind.ToString(), request.PartyId, AuditAction.Update,
            $"Opening balance of {word} {name} set to {Side(wanted)}.",
            oldValues: new { current }, newValues: new { balance = wanted, asOf = request.AsOf },
            cancellationToken: cancellationToken);

        return Result.Success(wanted);
    }

    // How a figure reads to a person: nothing either way, they owe us, or
    // we owe them.
    private static string Side(decimal net) =>
        net == 0m ? "nil" : net > 0 ? $"{net:N2} Dr" : $"{-net:N2} Cr";
}
