/*
 * Registers a new Admin user and returns a random 10-character temporary password along with the
 * user's id and username. A license allowlist check runs first, then the username and mobile
 * number are normalized and the password is generated. If the auth gateway is enabled, the user is
 * registered remotely and the returned company and user are mirrored locally. Otherwise the local
 * path checks uniqueness, finds or creates the company and saves the user together with any new
 * company. A newly created local company then gets default accounts, a warehouse and a unit in a
 * second save, and both paths end with an audit entry.
 */
using System.Security.Cryptography;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Auth;
namespace Lornelor.Application.Features.Auth.Commands
{
    using Company = Lornelor.Domain.Entities.Company;

    /// <summary>
    /// Registers an admin user with a temporary password.
    /// 
    /// - With central auth enabled, the user is registered remotely and mirrored locally.
    /// - Otherwise the user is linked to the deployment's company; when no company exists,
    ///   the first one is created together with its default setup.
    /// </summary>
    public sealed class RegisterUserCommandHandler
        : IRequestHandler<RegisterUserCommand, Result<RegisterUserResult>>
    {
        /// <summary>
        /// Used for the uniqueness checks, for adding the user, company, financial year, warehouse
        /// and unit, and for both saves of the local path.
        /// </summary>
        private readonly IApplicationDbContext _context;
        private readonly IPasswordHasher _passwordHasher;
        private readonly IDeviceService _deviceService;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Its IsEnabled flag alone decides which path Handle takes.
        /// </summary>
        private readonly IAuthGateway _authGateway;
        private readonly ILocalUserSyncService _localUserSync;
        private readonly ILocalCompanySyncService _localCompanySync;
        private readonly IAccountingService _accounting;
        private readonly ILicenseAllowlistService _licenseAllowlist;

        public RegisterUserCommandHandler(
            IApplicationDbContext context,
            IPasswordHasher passwordHasher,
            IDeviceService deviceService,
            IAuditService auditService,
            IAuthGateway authGateway,
            ILocalUserSyncService localUserSync,
            ILocalCompanySyncService localCompanySync,
                        IAccountingService accounting,
            ILicenseAllowlistService licenseAllowlist)
        {
            _context                = context;
            _passwordHasher         = passwordHasher;
            _deviceService          = deviceService;
            _auditService           = auditService;
            _authGateway            = authGateway;
            _localUserSync          = localUserSync;
            _localCompanySync       = localCompanySync;
            _accounting             = accounting;
            _licenseAllowlist       = licenseAllowlist;
        }

        public async Task<Result<RegisterUserResult>> Handle(
            RegisterUserCommand request,
            CancellationToken cancellationToken)
        {
            // Runs before any other work, so a refused installation contacts no server and writes
            // nothing; its error is passed through unchanged.
            var allowlistGate = await _licenseAllowlist.EnsureInstallationAllowedAsync(cancellationToken);
            if (allowlistGate.IsFailure)
                return Result.Failure<RegisterUserResult>(allowlistGate.Error!);

            // Lowercased so "Alice " and "alice" count as the same account; this form is also the
            // actor name recorded in CreatedBy, ModifiedBy and both saves.
            var normalizedUsername = request.Username.Trim().ToLowerInvariant();
            var normalizedMobile   = NormalizeMobile(request.MobileNumber);
            // Generated before the branch so both paths return the same plaintext to the caller;
            // only the local path hashes it here.
            var temporaryPassword  = GenerateTemporaryPassword();

            // Company name is derived from the username.
            var companyName = string.IsNullOrWhiteSpace(request.Username) ? "My Company" : request.Username.Trim() + "'s Company";

            // =========================================================
            // PATH 1: CENTRAL AUTH — register with central server
            // =========================================================
            if (_authGateway.IsEnabled)
            {
                // The full name sent keeps the caller's casing, while the username sent is the
                // lowercased form.
                var remoteResult = await _authGateway.RegisterAsync(
                    new AuthRegisterRequest(
                        Username:        normalizedUsername,
                        Password:        temporaryPassword,
                        FullName:        request.Username.Trim(),
                        Email:           null,
                        Mobile:          normalizedMobile,
                        CompanyName:     companyName),
                    cancellationToken);

                // A remote failure returns before anything is written locally.
                if (remoteResult.IsFailure)
                    return Result.Failure<RegisterUserResult>(remoteResult.Error!);

                // The company is mirrored before the user so that the local user has a company to
                // link to.
                var localCompany = await _localCompanySync.EnsureLocalCompanyAsync(
                    remoteResult.Value!.Company, normalizedUsername, cancellationToken);

                // The mirrored user is always an Admin with the default Admin permissions and a
                // required password change, whatever role the request carried.
                await _localUserSync.EnsureLocalUserAsync(new AuthUserResponse(
                    UserId:      remoteResult.Value.UserId,
                    Username:    remoteResult.Value.Username,
                    FullName:    remoteResult.Value.FullName,
                    Role:        (int)UserRole.Admin,
                    Permissions: UserPermissions.GetDefaultPermissions(UserRole.Admin),
                    MustChangePassword: true,
                    Company:     remoteResult.Value.Company), cancellationToken);

                await _auditService.LogAsync(
                    "Auth",
                    "ApplicationUser",
                    remoteResult.Value.UserId,
                    AuditAction.Create,
                    $"Admin '{remoteResult.Value.Username}' registered new company '{localCompany.Name}' via central auth",
                    null,
                    new { remoteResult.Value.Username, Mobile = normalizedMobile, Role = UserRole.Admin, CompanyId = localCompany.Id },
                    cancellationToken);

                // The plaintext temporary password goes back only in this result; the remote
                // server received it in the register call.
                return Result.Success(new RegisterUserResult(
                    remoteResult.Value.UserId,
                    remoteResult.Value.Username,
                    temporaryPassword));
            }

            // =========================================================
            // PATH 2: LOCAL DATABASE — admin user linked to first company
            // =========================================================

            // Uniqueness checks
            if (await _context.Users.AnyAsync(u => u.Username == normalizedUsername && !u.IsDeleted, cancellationToken))
                return Result.Failure<RegisterUserResult>($"Username '{request.Username}' is already taken.");

            // The mobile number is looked up in the Email column of non-deleted users, so
            // soft-deleted users never block a new registration.
            if (await _context.Users.AnyAsync(u => u.Email == normalizedMobile && !u.IsDeleted, cancellationToken))
                return Result.Failure<RegisterUserResult>($"This mobile number is already registered.");

            var deviceId = _deviceService.DeviceId;

            Company company;
            // The created flag is true only when a company was added in this call; it decides
            // whether the defaults step runs and which audit message is used.
            bool createdCompany;
            (company, createdCompany) = await ResolveLocalCompanyAsync(companyName, normalizedUsername, normalizedMobile, deviceId, cancellationToken);

            // Create user with a temporary password that must be changed.
            var passwordHash = _passwordHasher.HashPassword(temporaryPassword);
            // The user is always created as Admin and linked to the resolved company, with the
            // device id recorded.
            var user = new ApplicationUser(
                normalizedUsername,
                request.Username.Trim(),
                normalizedMobile,
                UserRole.Admin,
                passwordHash,
                deviceId,
                company.Id);

            user.CreatedBy  = normalizedUsername;
            user.ModifiedBy = normalizedUsername;
            // Called before the save so the stored user already carries the password-change
            // requirement.
            user.RequirePasswordChange();
            // Only tracked here; the next SaveChangesAsync writes it together with any new company
            // and financial year in one call.
            _context.Users.Add(user);

            // Save user + company together
            await _context.SaveChangesAsync(normalizedUsername, cancellationToken);

            // If this is a NEW company, set up defaults.
            if (createdCompany)
            {
                // Runs after the save that persisted the new company; it takes no cancellation
                // token.
                await _accounting.EnsureDefaultAccountsAsync(company.Id, normalizedUsername);

                // Each default is added only if the company has no non-deleted one yet, so a
                // repeated run does not create duplicates.
                if (!await _context.Warehouses.AnyAsync(w => w.CompanyId == company.Id && !w.IsDeleted, cancellationToken))
                {
                    var warehouse = new Warehouse(company.Id, "Main Warehouse", normalizedUsername, normalizedUsername);
                    warehouse.Update(null, "WH-01", null, true, null, normalizedUsername);
                    _context.Warehouses.Add(warehouse);
                }

                if (!await _context.Units.AnyAsync(u => u.CompanyId == company.Id && !u.IsDeleted, cancellationToken))
                    _context.Units.Add(new ProductUnit(company.Id, "Piece", "pc", normalizedUsername, normalizedUsername));

                // Second save, holding only the warehouse and unit; the user and company are
                // already stored if this one fails.
                await _context.SaveChangesAsync(normalizedUsername, cancellationToken);
            }

            // Both branches of the message log the Admin role stored on the user together with the
            // normalized mobile number.
            await _auditService.LogAsync(
                "Auth",
                "ApplicationUser",
                user.Id,
                AuditAction.Create,
                createdCompany
                    ? $"Admin '{user.Username}' self-registered and created company '{company.Name}'"
                    : $"User '{user.Username}' registered for existing company '{company.Name}'",
                null,
                new { user.Username, Mobile = normalizedMobile, user.Role, CompanyId = company.Id },
                cancellationToken);

            return Result.Success(new RegisterUserResult(user.Id, user.Username, temporaryPassword));
        }

        /// <summary>
        /// Returns the admin's company. If admin has a company → return it.
        /// If no company exists in the system → create the first one and link this admin to it.
        /// There is only ONE company per deployment — subsequent admins link to the same one.
        /// </summary>
        private async Task<(Company company, bool created)> ResolveLocalCompanyAsync(
            string companyName,
            string normalizedUsername,
            string normalizedMobile,
            string deviceId,
            CancellationToken cancellationToken)
        {
            // FIRST: Check if the 'admin' user already has a company
            var adminCompanyId = await _context.Users
                .Where(u => u.Username == "admin" && !u.IsDeleted)
                .Select(u => u.CompanyId)
                .FirstOrDefaultAsync(cancellationToken);

            // A missing admin user and a null or empty company id are all treated as having no
            // company.
            if (adminCompanyId != null && adminCompanyId != Guid.Empty)
            {
                var existingCompany = await _context.Companies
                    .FirstOrDefaultAsync(c => c.Id == adminCompanyId && !c.IsDeleted, cancellationToken);
                // If the admin's company is missing or soft-deleted, the search falls through to
                // the oldest remaining company.
                if (existingCompany != null)
                    return (existingCompany, false);
            }

            // FALLBACK: Check for any company at all
            var anyCompany = await _context.Companies
                .Where(c => !c.IsDeleted)
                .OrderBy(c => c.CreatedOn)
                .FirstOrDefaultAsync(cancellationToken);

            // Ordering by CreatedOn makes the oldest non-deleted company the shared one when
            // several exist.
            if (anyCompany != null)
                return (anyCompany, false);

            // No company exists — this is truly the very first time
            var newCompany = new Company(companyName, deviceId, normalizedUsername);
            // A new company starts with fixed financial settings, the registrant's mobile as
            // contact and its setup marked complete.
            newCompany.UpdateFinancialSettings("PKR", "₨", 2, 18m, ValuationMethod.Average, normalizedUsername);
            newCompany.UpdateContactInfo(null, normalizedMobile, null, null, normalizedUsername);
            newCompany.CompleteSetup();
            // Only added to the context; Handle saves it together with the user.
            _context.Companies.Add(newCompany);

            // The financial year runs from 1 July to 30 June, for example a call in March starts
            // it on 1 July of the previous year and ends it on 30 June of the current year, named
            // "FY <previous>-<current>".
            var fyStart = new DateTime(DateTime.UtcNow.Year, 7, 1);
            if (DateTime.UtcNow.Month < 7) fyStart = fyStart.AddYears(-1);
            var fyEnd = fyStart.AddYears(1).AddDays(-1);
            _context.FinancialYears.Add(new FinancialYear(
                newCompany.Id,
                $"FY {fyStart.Year}-{fyEnd.Year}",
                fyStart,
                fyEnd,
                deviceId,
                normalizedUsername));

            return (newCompany, true);
        }

        /// <summary>
        /// Drops surrounding whitespace and inner spaces and hyphens, e.g. " 012 345-6789 " becomes
        /// "0123456789"; the validator applies the same steps.
        /// </summary>
        private static string NormalizeMobile(string mobile) =>
            mobile.Trim().Replace(" ", "").Replace("-", "");

        /// <summary>
        /// The 56-character alphabet leaves out I, O, l, o, 0 and 1, and it is passed as
        /// string.Create's state so the lambda needs no captured variables.
        /// </summary>
        private static string GenerateTemporaryPassword() =>
            string.Create(10, "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789",
                (span, chars) =>
                {
                    // RandomNumberGenerator.GetInt32 gives a cryptographically random, uniform
                    // index for each of the 10 characters.
                    for (int i = 0; i < span.Length; i++)
                        span[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
                });
    }
}
