using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Turns a voucher command into a posting plan — the account lines to post and the rows to book with
/// them.
/// </summary>
internal sealed partial class VoucherPosting
{
    /// <summary>
    /// Returns either a plan or an error message, never both. An empty PartyId counts as no party
    /// chosen.
    /// </summary>
    private async Task<(Plan? Plan, string? Error)> PlanAsync(
        Guid companyId, VoucherKind kind, SaveVoucherCommand request,
        IReadOnlyDictionary<Guid, decimal>? alreadyApplied, DateTime date, CancellationToken cancellationToken)
    {
        var kindName = KindName(kind).ToLowerInvariant();

        if (request.Party is not (VoucherParty.Customer or VoucherParty.Supplier) || request.PartyId is not { } partyId || partyId == Guid.Empty)
            return (null, $"Choose the customer or supplier of the {kindName}.");

        var isCustomer = request.Party == VoucherParty.Customer;
        // The lookup is limited to this company and skips deleted rows, so a party from another
        // company reads as not found.
        var partyName = isCustomer
            ? await _context.Customers.AsNoTracking().Where(c => c.Id == partyId && c.CompanyId == companyId && !c.IsDeleted)
                .Select(c => c.Name).FirstOrDefaultAsync(cancellationToken)
            : await _context.Suppliers.AsNoTracking().Where(s => s.Id == partyId && s.CompanyId == companyId && !s.IsDeleted)
                .Select(s => s.Name).FirstOrDefaultAsync(cancellationToken);
        if (partyName == null) return (null, isCustomer ? "Customer not found." : "Supplier not found.");

        // The party on the other side, when the voucher is set off against a supplier or customer
        // rather than against account lines.
        string? counterPartyName = null;
        var splits = new List<PlannedSplit>();
        decimal amount;
        if (request.CounterPartyId is { } counterId && counterId != Guid.Empty)
        {
            // The counter party is always of the other kind: a customer is set off against a
            // supplier, and a supplier against a customer.
            counterPartyName = isCustomer
                ? await _context.Suppliers.AsNoTracking().Where(s => s.Id == counterId && s.CompanyId == companyId && !s.IsDeleted)
                    .Select(s => s.Name).FirstOrDefaultAsync(cancellationToken)
                : await _context.Customers.AsNoTracking().Where(c => c.Id == counterId && c.CompanyId == companyId && !c.IsDeleted)
                    .Select(c => c.Name).FirstOrDefaultAsync(cancellationToken);
            if (counterPartyName == null)
                return (null, isCustomer ? "Choose the supplier to set off against." : "Choose the customer to set off against.");

            // Rounding happens before the zero check, so 0.004 becomes 0.00 and is rejected.
            // decimal.Round rounds midpoints to even, so 0.005 also becomes 0.00.
            amount = decimal.Round(request.Amount, 2);
            if (amount <= 0) return (null, "Amount must be greater than zero.");
        }
        else
        {
            // The other side, as posted account lines — one for the simple case, several when the
            // amount is split across heads. Their total is the voucher's amount.
            var prepared = await PrepareSplitsAsync(companyId, request.Splits, null, cancellationToken);
            if (prepared.Splits == null) return (null, prepared.Error);
            if (prepared.Splits.Count == 0)
                return (null, $"Add at least one account line with an amount (the other side of the {kindName}).");
            splits = prepared.Splits;
            // Here the amount comes from the account lines, and request.Amount is not used.
            amount = splits.Sum(s => s.Amount);
        }

        // Open items this voucher is set against — invoices for a customer, bills for a supplier.
        // Only a voucher that lowers the party's balance may be set against them, and the total set
        // against them must not exceed the voucher's amount.
        IReadOnlyList<PlannedAllocation> allocations = Array.Empty<PlannedAllocation>();
        // Rows that all have zero amounts count as no allocations, so the balance rule below does
        // not apply to them.
        if (request.Allocations is { Count: > 0 } rows && rows.Any(a => a.Amount > 0))
        {
            if (!LowersBalance(kind, request.Party))
                return (null, isCustomer
                    ? "Only a credit note (what the customer owes goes down) can be set against invoices."
                    : "Only a debit note (what we owe the supplier goes down) can be set against bills.");

            var prepared = isCustomer
                ? await PrepareInvoiceAllocationsAsync(companyId, partyId, partyName, request.Allocations, alreadyApplied, true, cancellationToken)
                : await PrepareBillAllocationsAsync(companyId, partyId, partyName, request.Allocations, alreadyApplied, true, cancellationToken);
            if (prepared.Allocations == null) return (null, prepared.Error);

            // A total equal to the amount passes. With an amount of 100.00, ticks of 60 and 50
            // (110.00) are rejected.
            if (prepared.Allocations.Sum(a => a.Amount) > amount)
                return (null, $"The {(isCustomer ? "invoices" : "bills")} ticked add up to {prepared.Allocations.Sum(a => a.Amount):N2}, more than the {kindName}'s {amount:N2}.");

            allocations = prepared.Allocations;
        }

        // With a counter party, splits is empty, so Account is null.
        var plan = new Plan(
            VoucherMode.ProductsAndServices, date, request.Party, partyId, partyName,
            CashBank: null, OtherAccount: splits.FirstOrDefault()?.Account, allocations, [], amount,
            request.Reference, request.Narration, splits)
        {
            CounterPartyId = counterPartyName != null ? request.CounterPartyId : null,
            CounterPartyName = counterPartyName,
        };
        return (plan, null);
    }
}
