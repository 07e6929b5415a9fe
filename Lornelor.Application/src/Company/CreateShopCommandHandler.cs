using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Domain.Entities;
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
        // The trimmed key is used both for the licence check and as the key recorded on the
        // business, so both see the same value. No key: a free trial.
        var typedKey = request.LicenseKey?.Trim() ?? "";
        var key = typedKey.Length == 0 ? "" : LicenseKeys.Normalize(typedKey);
        if (typedKey.Length > 0 && key.Length == 0)
            return Result<CreateShopResult>.Invalid(
                "That isn't an LORNELOR license key (LORNELOR-XXXX-XXXX-XXXX-XXXX). Leave it empty for a free trial.");
        var email = Lornelor.Application.Features.Auth.EmailAddresses.Normalize(request.Email) ?? "";
        var now = clock.UtcNow;

        if (key.Length > 0)
        {
            // The licence server says whether this key may open a business; its refusal is the answer.
            var licence = await licenses.CheckAsync(key, ct);
            if (licence.IsFailure)
                return Result.Failure<CreateShopResult>(licence.Error);
        }
        else if (!await Lornelor.Application.Features.Auth.EmailCodes.CheckAsync(
                     db, passwords, EmailCodePurpose.SignUp, email, null, request.EmailCode ?? "", ct))
        {
            // A trial is tied to an email proven with the sign-up code.
            return Result<CreateShopResult>.Invalid(Lornelor.Application.Features.Auth.EmailCodes.WrongCodeMessage);
        }

        // An email that already signs in to LORNELOR signs in there; it can't be a second owner login.
        if (email.Length > 0 && await Lornelor.Application.Features.Auth.EmailHolder.FindAsync(db, email, Guid.Empty, ct) is not null)
            return Result.Failure<CreateShopResult>(
                "This email already signs in to LORNELOR. Sign in with it, then add the business from Account.");

        var by = email.Length > 0 ? email : request.Username.Trim().ToLowerInvariant();
        var shopName = Truncate(request.ShopName.Trim(), 200);
        var shopCode = await ShopCodes.GenerateAsync(db, shopName, ct);

        // The account (group) the business and its owner belong to.
        var account = new Client(shopName, shopCode, device.DeviceId, by);
        db.Clients.Add(account);

        var company = new Lornelor.Domain.Entities.Company(shopName, device.DeviceId, by);
        company.SetCode(shopCode);
        company.JoinClient(account.Id);
        company.SetIndustry(request.Industry, by);
        if (key.Length > 0)
        {
            company.LinkLicense(key);
            db.ClientLicenses.Add(new ClientLicense(account.Id, key, null, device.DeviceId, by));
        }
        else
        {
            company.SetPlan("trial");
            company.StartTrial(ApplicationUser.PakistanDate(now).AddDays(CreateShopCommand.TrialDays));
        }
        db.Companies.Add(company);

        var username = email.Length > 0
            ? await UsernameFromEmailAsync(account.Id, email, ct)
            : request.Username.Trim().ToLowerInvariant();
        ApplicationUser user;
        try
        {
            // The user constructor rejects bad input with ArgumentException. That becomes an
            // Invalid result instead of an exception.
            user = new ApplicationUser(username, Truncate(request.OwnerName.Trim(), 100), email,
                UserRole.Administrator, passwords.HashPassword(request.Password), device.DeviceId, company.Id);
        }
        catch (ArgumentException ex)
        {
            return Result<CreateShopResult>.Invalid(ex.Message);
        }
        user.JoinClient(account.Id);
        user.SetOwner(true);
        user.CreatedBy = by;
        user.ModifiedBy = by;
        if (PakistanMobile.Normalize(request.Mobile) is { } mobile)
            user.SetProfileDetails(mobile, null, null, null, null);
        // The sign-up code proved the email, so the owner signs in with it from the start.
        if (key.Length == 0)
            user.VerifyEmail(email, now);
        db.Users.Add(user);

        if (!string.IsNullOrWhiteSpace(request.AcceptedTerms))
            db.AppSettings.Add(new AppSetting(company.Id, TermsAcceptedKey,
                Truncate(request.AcceptedTerms.Trim(), 200), "Legal", device.DeviceId, by));

        await db.SaveChangesAsync(ct);

        // The standard chart of accounts, a main warehouse and a unit, as every new business gets.
        await ShopStarter.AddAsync(db, accounting, company.Id, by, ct);

        return Result<CreateShopResult>.Created(
            new CreateShopResult(company.Id, shopCode, user.Username, company.TrialEndsOn));
    }

    private static string Truncate(string text, int length)
        => text.Length > length ? text.Substring(0, length) : text;

    /// <summary>Username = email. Emails are already unique per account here; only collisions with old usernames need a suffix.</summary>
    private Task<string> UsernameFromEmailAsync(Guid? accountId, string email, CancellationToken ct)
        => Features.Auth.Usernames.FromEmailAsync(db, accountId, Guid.Empty, email, ct);
}
