/*
 * Turns a pending post-dated cheque into a posted bank voucher and marks the cheque cleared. The
 * handler checks permission and tenant, loads the cheque within the current company and refuses
 * any that is not Pending. It then sends a SaveVoucherCommand through the mediator, a Receipt for
 * a receivable cheque and a Payment otherwise. Only when that voucher saves does it stamp the
 * cheque with the voucher's id and number, save, and return the voucher number.
 */
using FluentValidation;

using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Cheques;

public record ClearChequeCommand(Guid Id, DateTime ClearedOn, Guid CashBankAccountId)
    : IRequest<Result<string>>;

public sealed class ClearChequeCommandHandler : IRequestHandler<ClearChequeCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IMediator _mediator;

    public ClearChequeCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IMediator mediator)
    {
        _context = context;
        _currentUser = currentUser;
        _mediator = mediator;
    }

    public async Task<Result<string>> Handle(ClearChequeCommand request, CancellationToken cancellationToken)
    {
        var deny = PermissionGuard.Deny(_currentUser, nameof(AppPermissions.CanCreateJournalEntry), "clear cheques");
        if (deny != null) return Result.Failure<string>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<string>();

        var cheque = await _context.PostDatedCheques.FirstOrDefaultAsync(
            c => c.Id == request.Id && c.CompanyId == companyId, cancellationToken);
        if (cheque == null) return Result.Failure<string>("Cheque not found.");
        // Any other status is refused with its lowercased name, for example "Cheque 000451 is
        // cancelled already."
        if (cheque.Status != ChequeStatus.Pending)
            return Result.Failure<string>($"Cheque {cheque.ChequeNumber} is {cheque.Status.ToString().ToLowerInvariant()} already.");

        // A receivable cheque becomes a Receipt from the customer; a payable one becomes a Payment
        // to the supplier, both in Bank mode.
        var receivable = cheque.Direction == ChequeDirection.Receivable;
        // The voucher takes the clearing day without its time. The narration adds the bank in
        // brackets only when BankName is set, and the cheque date as "dd MMM yyyy".
        var saved = await _mediator.Send(new SaveVoucherCommand(
            null,
            receivable ? VoucherKind.Receipt : VoucherKind.Payment,
            VoucherMode.Bank,
            request.ClearedOn.Date,
            request.CashBankAccountId,
            receivable ? VoucherParty.Customer : VoucherParty.Supplier,
            cheque.PartyId,
            // The voucher carries the cheque's amount exactly; the journal and the
            // register must agree, the same way for every cheque.
            cheque.Amount,
            null,
            null,
            cheque.ChequeNumber,
            $"Post-dated cheque {cheque.ChequeNumber}{(cheque.BankName == null ? "" : " (" + cheque.BankName + ")")} dated {cheque.ChequeDate:dd MMM yyyy}",
            VoucherPaymentMethod.Cheque,
            null,
            null,
            0m,
            null,
            null,
            null,
            0m,
            0m,
            null,
            null,
            cheque.ChequeDate,
            cheque.BankName,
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
            null), cancellationToken);

        // If the voucher fails, the cheque is left untouched and Pending.
        if (saved.IsFailure) return Result.Failure<string>(saved.Error);

        var userId = (_currentUser.UserId?.ToString()) ?? _currentUser.Username;
        // The stored VoucherId is what the bounce handler later cancels to reverse this entry.
        cheque.MarkCleared(request.ClearedOn, saved.Value.VoucherId, saved.Value.VoucherNumber,
            request.CashBankAccountId, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);
        // The caller gets the voucher number, not the cheque id.
        return Result.Success(saved.Value.VoucherNumber);
    }
}
