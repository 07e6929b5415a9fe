/*
 * Records a new post-dated cheque or edits a pending one in the company's register. After the
 * permission and tenant checks it rejects a blank number or a non-positive amount. It looks up the
 * party's name among customers or suppliers depending on Direction and refuses a duplicate cheque.
 * It then either updates the existing row or adds a new one, saves, and returns the cheque's id.
 */
using FluentValidation;

using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Cheques;

public sealed class SaveChequeCommandHandler : IRequestHandler<SaveChequeCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveChequeCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService device)
    {
        _context = context;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveChequeCommand request, CancellationToken cancellationToken)
    {
        var deny = PermissionGuard.Deny(_currentUser, nameof(AppPermissions.CanCreateJournalEntry), "record cheques");
        if (deny != null) return Result.Failure<Guid>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        if (string.IsNullOrWhiteSpace(request.ChequeNumber))
            return Result.Failure<Guid>("Type the cheque number.");
        if (request.Amount <= 0)
            return Result.Failure<Guid>("Type the amount.");

        // The party must belong to this company: a receivable cheque needs a customer and a
        // payable one a supplier. The name found is stored on the cheque.
        var partyName = request.Direction == ChequeDirection.Receivable
            ? await _context.Customers.AsNoTracking().Where(c => c.Id == request.PartyId && c.CompanyId == companyId)
                .Select(c => c.Name).FirstOrDefaultAsync(cancellationToken)
            : await _context.Suppliers.AsNoTracking().Where(s => s.Id == request.PartyId && s.CompanyId == companyId)
                .Select(s => s.Name).FirstOrDefaultAsync(cancellationToken);
        if (partyName == null)
            return Result.Failure<Guid>(request.Direction == ChequeDirection.Receivable ? "Choose the customer." : "Choose the supplier.");

        // The trimmed number is used both for the duplicate test and for storage, so " 1024 " and
        // "1024" collide.
        var number = request.ChequeNumber.Trim();
        // A duplicate is the same direction, number and party in this company. The row being
        // edited does not count. A bounced cheque does not count either, so its number can be
        // entered again, but a cancelled one still does.
        var duplicate = await _context.PostDatedCheques.AnyAsync(c => c.CompanyId == companyId
                    && c.Id != request.Id && c.Direction == request.Direction
                    && c.ChequeNumber == number && c.PartyId == request.PartyId
                    && c.Status != ChequeStatus.Bounced, cancellationToken);
        if (duplicate)
            return Result.Failure<Guid>($"Cheque {number} of {partyName} is already in the register.");

        var userId = (_currentUser.UserId?.ToString()) ?? _currentUser.Username;

        PostDatedCheque cheque;
        // With an Id this is an edit, allowed only while the cheque is still Pending.
        if (request.Id is { } id)
        {
            var found = await _context.PostDatedCheques.FirstOrDefaultAsync(
                         c => c.Id == id && c.CompanyId == companyId, cancellationToken);
            if (found == null) return Result.Failure<Guid>("Cheque not found.");
            cheque = found;
            if (cheque.Status != ChequeStatus.Pending)
                return Result.Failure<Guid>("Only a pending cheque can be changed.");
            cheque.Update(request.PartyId, partyName, number, request.BankName, request.ChequeDate, request.Amount,
                request.CashBankAccountId, request.Notes, userId);
        }
        else
        {
            // A new cheque also records the device it was entered on.
            cheque = new PostDatedCheque(companyId, request.Direction, request.PartyId, partyName, number,
                request.BankName, request.ChequeDate, request.Amount, request.CashBankAccountId, request.Notes,
                _device.DeviceId, userId);
            _context.PostDatedCheques.Add(cheque);
        }

        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success(cheque.Id);
    }
}
