using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;
using CompanyEntity = Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company.Commands;

/// <summary>
/// Partial update of the tenant's <see cref="CompanyEntity.Company"/> row (admin- and accountant-facing).
/// Uses a separate command type from the create wizard's SetupCompanyCommand so the partial
/// update flow stays isolated from the initial-setup concerns (no admin user / no FY rows).
/// </summary>
/// <remarks>
/// Role gating is enforced in the handler. Every property on this command is
/// nullable, letting the handler distinguish "not supplied" (null → existing value preserved)
/// from an intentional empty string (empty → cleared) or zero (explicit zero overriding a
/// previously set value).
/// </remarks>
public sealed class PatchCompanyCommandHandler : IRequestHandler<PatchCompanyCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public PatchCompanyCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(PatchCompanyCommand request, CancellationToken cancellationToken)
    {
        // Gate 1 — permission grant OR fixed-role fallback: Admin / Accountant still pass
        // when the permission is not granted.
        if (!_currentUser.HasPermission("CanManageCompany")
            && _currentUser.CurrentRole is not (UserRole.Admin or UserRole.Accountant))
        {
            // Permission is checked before any tenant lookup, so a caller without rights gets this
            // failure without touching the database.
            return Result.Failure("You do not have permission to modify company settings.");
        }

        // Guid.Empty counts the same as no company. Either way the session has no usable tenant,
        // and gate 2 below compares against this value.
        if (_currentUser.CompanyId is null || _currentUser.CompanyId == Guid.Empty)
        {
            return Result.Failure("No active company for this account. Please sign in again.");
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure("Company not found for this account.");
        }

        // Gate 2 — tenant boundary. An Admin from company A must not be able to flip the
        // settings on company B purely by crafting a request body with a different payload shape;
        // the active tenant resolved by GetActiveCompanyAsync is A, and the handler never uses
        // the caller-supplied Id to look the row up — so there's no cross-tenant leak vector
        // through this handler as written. Assert the invariant explicitly so a future edit
        // (or a refactor onto a new lookup path) can't silently reopen the hole.
        if (company.Id != _currentUser.CompanyId)
        {
            return Result.Failure("You cannot modify another company's settings.");
        }

        // The username is stamped on each Update call, while SaveChangesAsync below prefers the
        // user id.
        var userName = _currentUser.Username;

        // Apply each partial block independently, falling back to the existing value whenever
        // the caller left the field null.
        if (request.Name != null || request.TradingName != null || request.Slogan != null ||
            request.NTN != null || request.CNIC != null || request.GSTNumber != null ||
            request.RegistrationNumber != null)
        {
            // A block whose fields are all null is skipped, so its Update method is never called.
            // An empty string is not null, so it passes through and clears the stored value.
            company.UpdateBasicInfo(
                request.Name ?? company.Name,
                request.TradingName ?? company.TradingName,
                request.Slogan ?? company.Slogan,
                request.NTN ?? company.NTN,
                request.CNIC ?? company.CNIC,
                request.GSTNumber ?? company.GSTNumber,
                request.RegistrationNumber ?? company.RegistrationNumber,
                userName);
        }

        if (request.Phone != null || request.Mobile != null || request.Email != null || request.Website != null)
        {
            company.UpdateContactInfo(
                request.Phone ?? company.Phone,
                request.Mobile ?? company.Mobile,
                request.Email ?? company.Email,
                request.Website ?? company.Website,
                userName);
        }

        if (request.AddressLine1 != null || request.AddressLine2 != null || request.City != null ||
            request.State != null || request.PostalCode != null || request.Country != null)
        {
            company.UpdateAddress(
                request.AddressLine1 ?? company.AddressLine1,
                request.AddressLine2 ?? company.AddressLine2,
                request.City ?? company.City,
                request.State ?? company.State,
                request.PostalCode ?? company.PostalCode,
                request.Country ?? company.Country,
                userName);
        }

        if (request.CurrencyCode != null || request.CurrencySymbol != null ||
            request.DecimalPlaces != null || request.SalesTaxRatePercent != null || request.ValuationMethod != null)
        {
            // DecimalPlaces and SalesTaxRatePercent fall back only on null. A supplied 0 is
            // applied, e.g. DecimalPlaces 0 replaces a stored 2.
            company.UpdateFinancialSettings(
                request.CurrencyCode ?? company.CurrencyCode,
                request.CurrencySymbol ?? company.CurrencySymbol,
                request.DecimalPlaces ?? company.DecimalPlaces,
                request.SalesTaxRatePercent ?? company.SalesTaxRatePercent,
                request.ValuationMethod ?? company.InventoryValuationMethod,
                userName);
        }

        if (request.InvoicePrefix != null || request.InvoiceNumberLength != null ||
            request.PurchasePrefix != null || request.QuotationPrefix != null || request.PaymentPrefix != null)
        {
            // InvoiceNumberLength follows the same rule: a supplied 0 is written, not ignored.
            company.UpdateNumbering(
                request.InvoicePrefix ?? company.InvoicePrefix,
                request.InvoiceNumberLength ?? company.InvoiceNumberLength,
                request.PurchasePrefix ?? company.PurchasePrefix,
                request.QuotationPrefix ?? company.QuotationPrefix,
                request.PaymentPrefix ?? company.PaymentPrefix,
                userName);
        }

        // This saves even when every block was skipped. The audit actor is the user id as text
        // when present, otherwise the username.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? userName, cancellationToken);
        return Result.Success();
    }
}
