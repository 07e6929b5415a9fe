using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Update path for <see cref="CreateSupplierCommand"/>. Edits the supplier's master record
/// (code, name, contact, credit limit, tax identity, print name) in place.
/// </summary>
public record UpdateSupplierCommand(
    Guid Id,
    string Code,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    decimal? CreditLimit,
    bool? IsActive,
    string? NTNCNIC = null,
    string? Province = null,
    string? RegistrationType = null,
    string? SalesTaxRegistrationNo = null,
    string? Cnic = null,
    string? City = null,
    string? EditStamp = null,   // send back the edit-stamp you loaded — refuse if another account changed this since
    string? PrintName = null
) : IRequest<Result>, IAffectsDashboardStats;

public sealed class UpdateSupplierCommandHandler : IRequestHandler<UpdateSupplierCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateSupplierCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateSupplierCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before the company lookup, so an account without the right gets
        // the denial whichever company is active.
        var denied = PermissionGuard.Deny(_currentUser, "CanEditSupplier", "edit suppliers");
        if (denied != null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // The company and soft-delete filters make a supplier of another company, or one already
        // deleted, look the same as a missing one: "Supplier not found."
        var supplier = await _context.Suppliers.FirstOrDefaultAsync(
            s => s.Id == request.Id && s.CompanyId == companyId && !s.IsDeleted, cancellationToken);
        if (supplier == null)
            return Result.Failure("Supplier not found.");

        // Refuse if another account changed this supplier since this editor loaded it,
        // instead of silently overwriting that edit.
        var clash = EditStamp.Clash(request.EditStamp, StampOf(supplier), "supplier");
        if (clash != null) return Result.Failure(clash);

        // These three setters change only the tracked entity; nothing is written until the single
        // save below, so the stamp check above covers the whole edit.
        supplier.Update(request.Code, request.Name, request.Phone, request.Email, request.Address,
            request.CreditLimit, request.IsActive, _currentUser.Username);
        supplier.UpdateTaxIdentity(
            request.NTNCNIC, request.Province, request.RegistrationType,
            request.SalesTaxRegistrationNo, request.Cnic, request.City, _currentUser.Username);
        supplier.SetPrintName(request.PrintName, _currentUser.Username);

        // The save records the user id when there is one, otherwise the username; the setters
        // above receive the username.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success();
    }

    /// <summary>The supplier's current edit-stamp — the same one the editor loads and sends back.
    /// Built from the same fields the command sets, so if another account changes a supplier
    /// since that load, its stamp won't match and the save is refused instead of silently
    /// overwriting that change.</summary>
    public static string StampOf(Supplier s) => EditStamp.Of(
        s.Code, s.Name, s.Phone, s.Email, s.Address, s.CreditLimit, s.IsActive,
        s.NTNCNIC, s.Province, s.RegistrationType, s.SalesTaxRegistrationNo, s.Cnic, s.City,
        s.PrintName);
}
