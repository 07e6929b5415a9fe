/*
 * Validates and saves a letter of credit for the current company. The checks run in order:
 * permission, company, LC number, a positive amount and rate, a supplier that belongs to the
 * company and is not deleted, and a bank account from the company's eligible list. The first check
 * that fails returns a failure result, and nothing is written. A non-null Id updates that
 * company's existing, non-deleted LC; otherwise a new one is built and added. One save then stores
 * either path, and the LC's id is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Purchases;

/// <summary>Open or update a letter of credit. New — Id is null.</summary>
public sealed record SaveLetterOfCreditCommand(
    Guid? Id,
    string Number,
    Guid SupplierId,
    Guid BankAccountId,
    string Currency,
    decimal ForeignAmount,
    decimal Rate,
    DateTime OpenedOn,
    DateTime? ExpiresOn,
    string? Notes) : IRequest<Result<Guid>>;

public sealed class SaveLetterOfCreditCommandHandler : IRequestHandler<SaveLetterOfCreditCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    /// <summary>Create handler with required dependencies</summary>
    public SaveLetterOfCreditCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
        => (_db, _currentUser, _device) = (db, currentUser, device);

    /// <summary>Save a letter of credit</summary>
    public async Task<Result<Guid>> Handle(SaveLetterOfCreditCommand request, CancellationToken ct)
    {
        // A non-null message means the user may not open LCs; that message becomes the failure
        // text.
        var denied = PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "open LCs");
        if (denied != null)
        {
            return Result.Failure<Guid>(denied);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        if (string.IsNullOrWhiteSpace(request.Number))
        {
            return Result.Failure<Guid>("Enter the bank's LC number.");
        }

        // A foreign amount and a rate are part of the paper; without them the book amount cannot be derived.
        if (request.ForeignAmount <= 0 || request.Rate <= 0)
        {
            return Result.Failure<Guid>("Enter the LC amount and the exchange rate.");
        }

        // An LC is issued to a supplier of the company, never a free-typed name.
        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.CompanyId == companyId && !s.IsDeleted, ct);
        if (supplier is null)
        {
            return Result.Failure<Guid>("Choose the supplier (beneficiary).");
        }

        // The bank is one of the company's own eligible bank accounts.
        var eligibleBanks = await BankAccounts.GetEligibleAsync(_db, companyId, ct);
        // Only ids are compared, so an account outside the company's eligible list is refused even
        // if it exists.
        if (!eligibleBanks.Any((a) => a.Id == request.BankAccountId))
        {
            return Result.Failure<Guid>("Choose the bank the LC is opened with.");
        }

        // Falls back to the username when there is no user id; this one value is passed to the
        // entity and to the save.
        var userId = (_currentUser.UserId?.ToString()) ?? _currentUser.Username;

        LetterOfCredit lc;
        if (request.Id.HasValue) // Update.
        {
            var id = request.Id.Value;
            // The company filter stops one company from editing another's LC; a missing LC throws
            // instead of returning a failure result like the checks above.
            lc = await _db.LettersOfCredit.FirstOrDefaultAsync(l => l.Id == id && l.CompanyId == companyId && !l.IsDeleted, ct)
                 ?? throw new EntityNotFoundException("LetterOfCredit", id);
            // The supplier name comes from the stored supplier, not from the request.
            lc.Update(request.Number, supplier.Id, supplier.Name, request.BankAccountId,
                request.Currency, request.ForeignAmount, request.Rate, request.OpenedOn,
                request.ExpiresOn, request.Notes, userId);
        }
        else // Create.
        {
            lc = new LetterOfCredit(companyId, request.Number, supplier.Id, supplier.Name, request.BankAccountId,
                request.Currency, request.ForeignAmount, request.Rate, request.OpenedOn,
                request.ExpiresOn, request.Notes, _device.DeviceId, userId);
            _db.LettersOfCredit.Add(lc);
        }

        // The update path needs a tracked entity (no AsNoTracking above) so this single save picks
        // up its changes.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(lc.Id);
    }
}
