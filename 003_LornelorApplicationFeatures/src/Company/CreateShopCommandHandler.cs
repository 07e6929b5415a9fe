using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Data;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Entities.Accounting;
using Lornelor.Domain.Entities.Admin;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company;

public sealed class CreateShopCommandHandler(IApplicationDbContext db, IPasswordHasher passwords,
    IAccountingService accounting, ILicenseAccounts licenses, IDeviceService device, IDateTimeProvider clock, Lornelor.Application.Features.Auth.Commands.ILornelorMailer mailer)
    : IRequestHandler<CreateShopCommand, Result<CreateShopResult>>
{
    public const string TermsAcceptedKey = "Legal.TermsAccepted";

    public async Task<Result<CreateShopResult>> Handle(CreateShopCommand request, CancellationToken ct)
    {
        // The trimmed key is used both to look up the code and as the code recorded on the
        // licence, so both see the same value.
        var key = request.Key.Trim();

        // Throws NotFound when the code doesn't match.  The seller gets no reward until they activate,
        // so no need to mark the code redeemed yet — a failed shop attempt must not burn their code.
        var code = await licenses.GetUnusedForRedeemAsync(key, ct);

        var company = new Lornelor.Domain.Entities.Company(request.Name, "");
        db.Companies.Add(company);
        await db.SaveChangesAsync(ct);

        var email = request.Email.Trim().ToLowerInvariant();
        var account = Client.Register(company.Id,
            await licenses.PlanAsync(code.LicenseType, ct), clock.UtcNow, by: email, code: key);
        db.Licenses.Add(account);
        var username = await UsernameFromEmailAsync(null, email, ct);
        ApplicationUser user;
        try
        {
            // The user constructor rejects bad input with ArgumentException. That becomes an
            // Invalid result instead of an exception.
            user = new ApplicationUser(company.Id, username, passwords.HashPassword(request.Password),
                "Administrator", new[] { Roles.Admin }, request.ConfirmPassword);
        }
        catch (ArgumentException ex)
        {
            return Result<CreateShopResult>.Invalid(ex.Message);
        }
        user.Promote(new[] { Roles.Admin }, user.Id);
        // Falls back to the username when the email is empty.
        user.Update(email.Length > 0 ? email : username, "Administrator", emailCandidate: email);
        var emailVerification = user.IssueEmailVerification(clock.UtcNow, user.Id);
        // The new admin stays locked until the verification wait has passed.
        user.Lock(clock.UtcNow.Add(Lornelor.Application.Features.Auth.AuthController.MailVerificationToken.WaitAfterRequest));
        db.ApplicationUsers.Add(user);

        using var watch = new LornelorWatch(db, null, "admin");
        // No default AR/AP — sale and purchase debtors are created per invoice.
        await accounting.EnsureDefaultAccountsAsync(company.Id, code.Email?.Trim().ToLowerInvariant() ?? "system", ct);

        // The activation code itself lives as the licence (the code IS the licence); no separate activation row or code.
        var activatedAt = clock.UtcNow;      // code activated → the 12-month licence clock starts
        account.Activate(device.Fingerprint, activatedAt, key);   // the payment IS the device slot — this device

        await db.SaveChangesAsync(ct);
        if (!string.IsNullOrWhiteSpace(emailVerification))
        {
            // Remove a seeded admin only after the replacement has reached the user's mailbox.
            // A later resend gets a fresh token and must not remove an admin that is already unverified.
            try
            {
                // Role strings narrow the query in the database. IsInRole then confirms each match
                // in memory.
                var admins = (await db.ApplicationUsers.IncludeDeleted().Where(u =>
                        u.CompanyId == company.Id && u.Id != user.Id && u.Email == null && !u.IsDeleted && (u.Role == "Admin" || u.Role == "Administrator"))
                    .ToListAsync(ct))
                    .Where(u => u.IsInRole(Roles.Admin))
                    .ToList();
                foreach (var admin in admins)
                {
                    admin.MarkDeleted(user.Id);
                }
                if (admins.Count > 0)
                    await db.SaveChangesAsync(ct);
            }
            catch
            {
                // If removing the seeded admins fails, the pending verification and the lock are
                // undone and saved before rethrowing. This keeps the new admin from being left
                // locked out.
                user.CancelEmailVerification();
                user.Unlock();
                await db.SaveChangesAsync(ct);
                throw;
            }
        }
        await ShopStarter.AddAsync(db, accounting, company.Id, key, ct);

        // The link is only mailed once every save above has gone through.
        if (!string.IsNullOrWhiteSpace(emailVerification))
            await mailer.SendVerificationLinkAsync(user.Email!, Lornelor.Application.Features.Auth.AuthController.MailVerificationToken.VerificationLink(emailVerification), ct);

        // Remaining sellable days at activation time + the plan total, so the client can show "X of Y days".
        double week = 604_800_000d;
        // Remaining time is rounded up to whole weeks, then given in days. For example, 10 days
        // left gives ceil(10/7) = 2 weeks, so 14. A past ActivateBy gives 0. With no ActivateBy
        // the result is 0.
        var left = code.ActivateBy is null ? 0
            : Math.Max(0, (long)Math.Ceiling(code.ActivateBy.Value.Subtract(activatedAt).TotalMilliseconds / week) * 7d);
        return Result<CreateShopResult>.Created(new CreateShopResult(company.Id, account.Id, left, code.Days ?? 0));
    }

    private static string Truncate(string text, int length)
        => text.Length > length ? text.Substring(0, length) : text;

    /// <summary>Username = email. Emails are already unique per account here; only collisions with old usernames need a suffix.</summary>
    private Task<string> UsernameFromEmailAsync(Guid? accountId, string email, CancellationToken ct)
        => Features.Auth.Usernames.FromEmailAsync(db, accountId, Guid.Empty, email, ct);
}
