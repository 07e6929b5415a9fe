using Lornelor.Domain.Enums;
using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Common.Interfaces;

public interface ICurrentUserService
{
    Guid? UserId { get; }
    Guid? CompanyId { get; }
    string? Username { get; }
    string? FullName { get; }
    bool IsAuthenticated { get; }
    string? DeviceId { get; }

    UserRole? CurrentRole { get; }
    bool HasPermission(string permissionName);

    /// <summary>The role's authored limits — its ceilings. Null for a fixed role (use <see cref="IApplicationDbContext.GetEffectiveRoleLimits"/>).</summary>
    RoleLimits? Limits => null;
    /// <summary>True for a custom role, so <see cref="Limits"/> is what applies; false for fixed Admin/Cashier.</summary>
    bool HasCustomRole => Limits is not null;

    // ── Claims-only accessors, for hosted deployments. ──────────────────────────
    // They don't run database queries, so the web API fills them in from the
    // caller's login token instead: a request on the shared server has no
    // IDeviceService session and no shop context to look a shop up through.

    /// <summary>The caller's plan, straight off the login token. Null when it isn't known.</summary>
    string? Plan => null;

    /// <summary>The caller's account, straight off the login token.</summary>
    Guid? ClientId => null;

    /// <summary>True when the caller owns the account, straight off the login token.</summary>
    bool IsOwner => false;

    /// <summary>The same as <see cref="Username"/>.</summary>
    string? UserName => Username;

    /// <summary>True for the business's administrators (and the account's owner).</summary>
    bool IsAdmin => CurrentRole == UserRole.Administrator || IsOwner;

    // The permission flags by name, so a check can be written as nameof(ICurrentUserService.X).
    bool CanManageCompany => HasPermission(nameof(CanManageCompany));
    bool CanCreateInvoice => HasPermission(nameof(CanCreateInvoice));
    bool CanEditInvoice => HasPermission(nameof(CanEditInvoice));
    bool CanTransferStock => HasPermission(nameof(CanTransferStock));
    bool CanEditJournalEntry => HasPermission(nameof(CanEditJournalEntry));
}
