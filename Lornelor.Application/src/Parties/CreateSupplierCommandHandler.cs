/*
 * Creates a supplier for the active company and returns its new Id, or a failed Result with a
 * message. Handle checks, in order, the permission, the active company, the role's supplier access
 * and the company's code policy. A blank code is generated only when company options allow it; a
 * typed code is normalised and must not match an undeleted supplier of the same company. The
 * entity is then built, filled through its update methods, added and saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

public sealed class CreateSupplierCommandHandler : IRequestHandler<CreateSupplierCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateSupplierCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateSupplierCommand request, CancellationToken cancellationToken)
    {
        // A role that sees only chosen suppliers can't add new ones.
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateSupplier", "add suppliers");
        if (denied != null) return Result.Failure<Guid>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // Limits may be null, in which case the comparison is false and creation goes on; only
        // PartyAccess.Only blocks it.
        if (Auth.Roles.RoleLimitsAccessor.Limits?.Suppliers.Access == Auth.Roles.PartyAccess.Only)
            return Result.Failure<Guid>(
                "Your role sees only chosen suppliers, so it can't add new ones. Ask the business's owner to add the supplier and include it in your role.");

        // An empty code means auto-generate — which the company's Purchase
        // Settings can switch off, leaving the company to type a code.
        if (string.IsNullOrWhiteSpace(request.Code))
        {
            // Options are read only when a code must be generated, so a typed code skips this
            // query.
            var options = await Company.CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
            if (!options.Features.AutoSupplierCodes)
                return Result.Failure<Guid>("Type a code for the supplier. (Automatic supplier codes are switched off in Company Settings › Purchases.)");
        }

        // A typed code such as " ab-1 " is checked for duplicates as "AB-1".
        var code = string.IsNullOrWhiteSpace(request.Code)
            ? await PartyCodes.NextAsync(_context, company.Id, isCustomer: false, cancellationToken)
            : request.Code.Trim().ToUpperInvariant();

        // IgnoreQueryFilters turns off EF Core's global filters here, so company and IsDeleted are
        // tested in the predicate; a deleted supplier's code can be used again.
        var exists = await _context.Suppliers.IgnoreQueryFilters()
            .AnyAsync(s => s.CompanyId == company.Id && s.Code == code && !s.IsDeleted, cancellationToken);

        if (exists)
            return Result.Failure<Guid>("Supplier code already exists.");

        var entity = new Supplier(
            company.Id,
            string.IsNullOrWhiteSpace(request.Code) ? code : request.Code,
            request.Name,
            _deviceService.DeviceId,
            _currentUser.Username);

        entity.Update(null, null, request.Phone, request.Email, request.Address, request.CreditLimit, null, _currentUser.Username);
        entity.UpdateTaxIdentity(request.NTNCNIC, request.Province, request.RegistrationType,
            request.SalesTaxRegistrationNo, request.Cnic, request.City, _currentUser.Username);
        entity.SetPrintName(request.PrintName, _currentUser.Username);

        _context.Suppliers.Add(entity);
        // The identity given to SaveChangesAsync is the user id as text, or the username when
        // UserId is null.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success(entity.Id);
    }
}
