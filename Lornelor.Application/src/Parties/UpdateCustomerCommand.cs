/*
 * Edits a customer of the active company. The handler checks the edit permission, loads the
 * non-deleted customer in that company, and refuses the edit if the caller's stamp no longer
 * matches the stored fields or if the requested parent is refused. Otherwise it applies the
 * changes and saves them under the current user. StampOf derives the stamp from the stored fields.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// The trailing fields default to null, so callers may leave them out; what a null means to each
/// setter is decided by the entity.
/// </summary>
public record UpdateCustomerCommand(
    Guid Id,
    string Code,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    string? NTNCNIC,
    string? Province,
    string? RegistrationType,
    decimal? CreditLimit,
    bool? IsActive,
    string? SalesTaxRegistrationNo = null,
    string? Cnic = null,
    string? City = null,
    string? EditStamp = null,
    string? PrintName = null,
    Guid? ParentCustomerId = null) : IRequest<Result>, IAffectsDashboardStats;

public sealed class UpdateCustomerCommandHandler : IRequestHandler<UpdateCustomerCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateCustomerCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateCustomerCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditCustomer", "edit customers");
        if (denied is not null) return Result.Failure(denied);


        // Scoped to the active company; no active company means no edit.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // The stamp covers every editable field, tax registration included, so an
        // edit made elsewhere can't be overwritten from a stale sheet.
        var entity = await _context.Customers.FirstOrDefaultAsync(
            c => c.Id == request.Id && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        if (entity == null) return Result.Failure("Customer not found.");

        // The stamp is taken from the row as loaded, before any setter runs. Taken after the
        // updates, it would describe the new values, not the ones the caller saw.
        var clash = EditStamp.Clash(request.EditStamp, StampOf(entity), "customer");
        if (clash is not null) return Result.Failure(clash);

        // The parent link is vetted before anything on the entity changes, so a refusal leaves the
        // tracked row untouched.
        var refused = await SubCustomers.RefusesAsync(_context, companyId, entity.Id, request.ParentCustomerId, cancellationToken);
        if (refused is not null) return Result.Failure(refused);

        // All four setters change the tracked entity in memory, and the single save below writes
        // them together.
        entity.Update(request.Code, request.Name, request.Phone, request.Email, request.Address, request.NTNCNIC, request.Province, request.RegistrationType, request.CreditLimit, request.IsActive, _currentUser.Username);
        entity.UpdateTaxIdentity(request.SalesTaxRegistrationNo, request.Cnic, request.City, _currentUser.Username);
        entity.SetPrintName(request.PrintName, _currentUser.Username);
        entity.SetParent(request.ParentCustomerId, _currentUser.Username);

        // The save is attributed to the user id when there is one, otherwise to the username.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }

    /// <summary>Every user-editable field, in a fixed order. Widening this list is the whole
    /// cost of protecting a new field.</summary>
    public static string StampOf(Lornelor.Domain.Entities.Customer c) => EditStamp.Of(
        c.Code, c.Name, c.Phone, c.Email, c.Address, c.NTNCNIC, c.Province, c.RegistrationType, c.CreditLimit,
        c.IsActive, c.SalesTaxRegistrationNo, c.Cnic, c.City, c.PrintName, c.ParentCustomerId);
}
