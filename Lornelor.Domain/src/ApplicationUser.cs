/*
 * Models a login account of one company and keeps its sign-in state in properties that change only
 * through methods: profile, role with its default permissions, lockout counters, email proof,
 * registered fingerprint keys, one-time reset and sign-in codes, visiting access, invitations and
 * merges. Each mutator stamps ModifiedOn, and many also set SyncStatus to Pending. The constructor
 * normalizes the username and email to trimmed lower case and gives the role its default
 * permissions. The LornelorSupport factory and OpenForSupport create or reopen the support
 * account, whose password hash is a rotating code that SupportCodeWorks checks against its expiry.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class ApplicationUser : BaseEntity
{
    public string Username { get; private set; } = string.Empty;
    public string FullName { get; private set; } = string.Empty;
    public string Email { get; private set; } = string.Empty;
    public string PasswordHash { get; private set; } = string.Empty;
    public string Permissions { get; private set; } = string.Empty;

    private ApplicationUser() { }
    /// <summary>
    /// Rejects a blank username, full name or password hash and an empty company, while a null
    /// email becomes empty. Example: a username of "  Admin " is stored as "admin". New accounts
    /// start active with no failed logins.
    /// </summary>
    public ApplicationUser(
        string username,
        string fullName,
        string email,
        UserRole role,
        string passwordHash,
        string deviceId,
        Guid companyId)
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Username cannot be empty.", nameof(username));

        if (string.IsNullOrWhiteSpace(fullName))
            throw new ArgumentException("Full name cannot be empty.", nameof(fullName));

        if (string.IsNullOrWhiteSpace(passwordHash))
            throw new ArgumentException("Password hash cannot be empty.", nameof(passwordHash));

        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));

        Username = username.Trim().ToLowerInvariant();
        FullName = fullName.Trim();
        Email = email?.Trim().ToLowerInvariant() ?? string.Empty;
        Role = role;
        PasswordHash = passwordHash;
        DeviceId = deviceId;
        CompanyId = companyId;
        IsActive = true;
        FailedLoginAttempts = 0;
        Permissions = UserPermissions.GetDefaultPermissions(role);
    }
    public Guid CompanyId { get; private set; }

    public UserRole Role { get; private set; }

    public string? Mobile { get; private set; }
    public string? Designation { get; private set; }
    public string? Department { get; private set; }
    public string? Cnic { get; private set; }
    public string? ProfileImage { get; private set; }

    /// <summary>
    /// Uses the same empty-company check as the constructor, so this call cannot set CompanyId to
    /// Guid.Empty.
    /// </summary>
    public void AssignCompany(Guid companyId)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));

        CompanyId = companyId;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public bool IsActive { get; private set; }

    public static readonly TimeSpan SupportSignInLimit = TimeSpan.FromHours(8);

    public int FailedLoginAttempts { get; private set; }

    public DateTime? LastLoginOn { get; private set; }

    public DateTime? LockedUntil { get; private set; }

    public bool MustChangePassword { get; private set; }

    /// <summary>
    /// Locked only while LockedUntil lies in the future. An elapsed lock reads as unlocked without
    /// anything clearing it, and FailedLoginAttempts keeps its value.
    /// </summary>
    public bool IsLocked => LockedUntil.HasValue && LockedUntil.Value > DateTime.UtcNow;

    public void UpdateProfile(string fullName, string email)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            throw new ArgumentException("Full name cannot be empty.", nameof(fullName));

        FullName = fullName.Trim();
        // Normalized like the constructor, so re-entering the same address with other casing or
        // spaces counts as unchanged and keeps the proof.
        var mail = email?.Trim().ToLowerInvariant() ?? string.Empty;
        // Changing the mail makes this account a new owner until they sign in with it
        // — the old code is no more proof of the new address than it was of the first
        if (mail != Email) ForgetEmailProof();
        Email = mail;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public string? EmailKey { get; private set; }

    public DateTime? EmailVerifiedOn { get; private set; }

    /// <summary>The email is proven (owned, or held through a link), so it signs this account in.</summary>
    public bool SignsInWithEmail => EmailVerifiedOn.HasValue;

    public Guid? LinkedToId { get; private set; }

    /// <summary>
    /// Stores the key verbatim as both Email and EmailKey, without the trimming and lower-casing
    /// the constructor applies. It drops any link, so the account holds the address itself.
    /// </summary>
    public void VerifyEmail(string key, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Email is required.", nameof(key));
        Email = key;
        EmailKey = key;
        EmailVerifiedOn = nowUtc;
        LinkedToId = null;
        ModifiedOn = nowUtc;
    }

    /// <summary>
    /// Unlike VerifyEmail, this also clears MustChangePassword.
    /// </summary>
    public void LinkTo(Guid personId, string key, DateTime nowUtc)
    {
        if (personId == Id) throw new ArgumentException("Can't link a person to themselves.", nameof(personId));
        Email = key;
        EmailKey = null;          // the person holds the email now — several of these, one each
        EmailVerifiedOn = nowUtc; // the person already owns it
        LinkedToId = personId;
        MustChangePassword = false;
        ModifiedOn = nowUtc;
    }
    public bool IsVisiting { get; private set; }
    public DateTime? AccessUntil { get; private set; }

    public bool InvitePending { get; private set; }

    /// <summary>
    /// Keeps only the date part of accessUntil, which AccessEnded compares by whole days.
    /// </summary>
    public void SetKind(bool visiting, DateTime? accessUntil)
    {
        IsVisiting = visiting;
        AccessUntil = accessUntil?.Date;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Compares the local calendar day with AccessUntil, so access lasts through the whole last
    /// day. Example: with AccessUntil on day D, at 18:00 UTC on D the local time is 23:00 on D and
    /// access holds; at 19:30 UTC it is 00:30 on D+1, after D, so access has ended. A null
    /// AccessUntil never ends.
    /// </summary>
    public bool AccessEnded(DateTime utcNow) =>
        AccessUntil is { } until && PakistanDate(utcNow) > until.Date;

    /// <summary>
    /// Uses a fixed five-hour offset from UTC with no daylight rule and drops the time of day.
    /// </summary>
    public static DateTime PakistanDate(DateTime utcNow) => utcNow.AddHours(5).Date;

    /// <summary>
    /// Deactivates the account until AcceptInvitation reactivates it.
    /// </summary>
    public void AwaitInvitation()
    {
        InvitePending = true;
        IsActive = false;
        ModifiedOn = DateTime.UtcNow;
    }

    public void AcceptInvitation()
    {
        InvitePending = false;
        IsActive = true;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears all three proof fields together, so SignsInWithEmail turns false, and leaves Email to
    /// the caller. UpdateProfile and MergeInto call it.
    /// </summary>
    private void ForgetEmailProof()
    {
        EmailKey = null;
        EmailVerifiedOn = null;
        LinkedToId = null;
    }

    public void SetProfileDetails(
        string? mobile,
        string? designation,
        string? department,
        string? cnic,
        string? profileImage)
    {
        // Blank turns whitespace-only values into null and trims the rest.
        Mobile = Blank(mobile);
        Designation = Blank(designation);
        Department = Blank(department);
        Cnic = Blank(cnic);
        ProfileImage = string.IsNullOrWhiteSpace(profileImage) ? null : profileImage.Trim();
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public void ChangePassword(string newHashedPassword)
    {
        if (string.IsNullOrWhiteSpace(newHashedPassword))
            throw new ArgumentException("Password hash cannot be empty.", nameof(newHashedPassword));

        PasswordHash = newHashedPassword;
        MustChangePassword = false;
        PasswordChangedOn = DateTime.UtcNow;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public DateTime? PasswordChangedOn { get; private set; }

    public void RequirePasswordChange()
    {
        MustChangePassword = true;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    /// <summary>
    /// Replaces Permissions with the new role's defaults, so any custom set stored through
    /// UpdatePermissions is lost on a role change.
    /// </summary>
    public void ChangeRole(UserRole newRole)
    {
        Role = newRole;
        Permissions = UserPermissions.GetDefaultPermissions(newRole);
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    /// <summary>
    /// Stores the string as given, with no parsing or check.
    /// </summary>
    public void UpdatePermissions(string permissionsJson)
    {
        Permissions = permissionsJson;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public void RecordSuccessfulLogin()
    {
        FailedLoginAttempts = 0;
        LastLoginOn = DateTime.UtcNow;
        LockedUntil = null;
        ModifiedOn = DateTime.UtcNow;
    }

    public void Unlock()
    {
        FailedLoginAttempts = 0;
        LockedUntil = null;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// From the fifth failure on, each further failure sets LockedUntil to 15 minutes from now.
    /// Example: going from 4 to 5 attempts locks the account until now plus 15 minutes, and a sixth
    /// failure during the lock pushes the end forward again. Only RecordSuccessfulLogin or Unlock
    /// resets the count.
    /// </summary>
    public void RecordFailedLogin()
    {
        FailedLoginAttempts++;
        ModifiedOn = DateTime.UtcNow;

        if (FailedLoginAttempts >= 5)
        {
            LockedUntil = DateTime.UtcNow.AddMinutes(15);
        }
    }

    // Each computer this login has signed in from — `KeyId|ProofHash|Computer|firstSeen`
    // per line, oldest first.
    public string? FingerprintKeys { get; private set; }

    /// <summary>
    /// Skips empty lines and lines with fewer than four pipe-separated parts, and ignores any extra
    /// parts. A date that fails to parse becomes DateTime.MinValue rather than dropping the key. A
    /// null FingerprintKeys yields an empty list.
    /// </summary>
    public IReadOnlyList<FingerprintKey> ListFingerprintKeys() =>
        (FingerprintKeys ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(line => line.Split('|'))
        .Where(p => p.Length >= 4)
        .Select(p => new FingerprintKey(p[0], p[1], p[2],
            DateTime.TryParse(p[3], null, System.Globalization.DateTimeStyles.RoundtripKind, out var at)
                ? at
                : DateTime.MinValue))
        .ToList();

    /// <summary>
    /// Drops any entry with the same KeyId and appends the new one, so re-adding a key moves it to
    /// the end with a fresh time. Pipes and newlines in the computer name become spaces, so the
    /// stored line still splits into four parts.
    /// </summary>
    public void AddFingerprintKey(string keyId, string proofHash, string computerName)
    {
        var keys = ListFingerprintKeys().Where(k => k.KeyId != keyId).ToList();
        keys.Add(new FingerprintKey(keyId, proofHash, computerName.Replace('|', ' ').Replace('\n', ' ').Trim(), DateTime.UtcNow));
        SaveFingerprintKeys(keys);
    }

    public void RemoveFingerprintKey(string keyId) =>
        SaveFingerprintKeys(ListFingerprintKeys().Where(k => k.KeyId != keyId).ToList());

    public void ClearFingerprintKeys() => SaveFingerprintKeys([]);

    /// <summary>
    /// An empty list stores null rather than an empty string. Times are written in the round-trip
    /// "O" format, and ListFingerprintKeys reads them back with RoundtripKind, so they keep their
    /// UTC kind.
    /// </summary>
    private void SaveFingerprintKeys(IReadOnlyList<FingerprintKey> keys)
    {
        FingerprintKeys = keys.Count == 0
            ? null
            : string.Join('\n', keys.Select(k => $"{k.KeyId}|{k.ProofHash}|{k.ComputerName}|{k.AddedUtc:O}"));
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public void Activate()
    {
        IsActive = true;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public void Deactivate()
    {
        IsActive = false;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    // --- LORNELOR support's one account, per store: a rotating code, no email ---

    public const string LornelorSupportUsername = "lornelor-support";

    public bool IsLornelorSupport { get; private set; }

    /// <summary>
    /// When the rotating code stops working.
    /// </summary>
    public DateTime? SupportCodeUntilUtc { get; private set; }

    /// <summary>
    /// The object initializer runs after the constructor. So IsLornelorSupport, the expiry and the
    /// creator names overwrite the constructor's values. The hashed code goes in as the password
    /// hash, and the email is empty.
    /// </summary>
    public static ApplicationUser LornelorSupport(Guid companyId, string hashedCode, string staffName, DateTime untilUtc) =>
        new(
            LornelorSupportUsername,
            SupportName(staffName),
            "",
            UserRole.Administrator,
            hashedCode,
            "lornelor-admin",
            companyId)
        {
            IsLornelorSupport = true,
            SupportCodeUntilUtc = untilUtc,
            CreatedBy = "lornelor-admin",
            ModifiedBy = "lornelor-admin"
        };

    /// <summary>
    /// Resets the account for support with a new hashed code and expiry: Administrator with default
    /// permissions, no shop role, active and unlocked. It does not set IsLornelorSupport, so
    /// SupportCodeWorks passes only for an account that already carries that flag, as the factory
    /// sets it.
    /// </summary>
    public void OpenForSupport(string hashedCode, string staffName, DateTime untilUtc)
    {
        PasswordHash = hashedCode;
        FullName = SupportName(staffName);
        Role = UserRole.Administrator;
        Permissions = UserPermissions.GetDefaultPermissions(UserRole.Administrator);
        ShopRoleId = null;
        SupportCodeUntilUtc = untilUtc;
        IsActive = true;
        FailedLoginAttempts = 0;
        LockedUntil = null;
        // The code IS the password here — there is no "change password" someone could back out of
        MustChangePassword = false;
        PasswordChangedOn = DateTime.UtcNow;
        ModifiedOn = DateTime.UtcNow;
        SyncStatus = SyncStatus.Pending;
    }

    public bool SupportCodeWorks(DateTime nowUtc) => IsLornelorSupport && SupportCodeUntilUtc is { } until && until > nowUtc;

    /// <summary>
    /// Clearing the expiry makes SupportCodeWorks false from then on, until OpenForSupport sets a
    /// new expiry.
    /// </summary>
    public void UseSupportCode()
    {
        SupportCodeUntilUtc = null;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// This one cap serves both password reset codes and sign-in codes.
    /// </summary>
    public const int ResetCodeDailyLimit = 10;

    public string? ResetCodeHash { get; private set; }
    public DateTime? ResetCodeUntilUtc { get; private set; }

    /// <summary>
    /// The try count restarts only when there is no earlier expiry or that expiry is at least a day
    /// old; otherwise each new code adds one. Example: ten codes whose expiries fall within the
    /// last day make ResetCodesUsedUp true until the latest expiry is more than a day past.
    /// </summary>
    public void StartPasswordReset(string? hashedCode, DateTime untilUtc)
    {
        if (!ResetCodeUntilUtc.HasValue || ResetCodeUntilUtc <= DateTime.UtcNow.AddDays(-1)) ResetCodeTries = 0;
        ResetCodeTries++;
        ResetCodeHash = hashedCode;
        ResetCodeUntilUtc = untilUtc;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Clearing the expiry and the tries lets the next StartPasswordReset begin a fresh count.
    /// </summary>
    public void EndPasswordReset()
    {
        ResetCodeHash = null;
        ResetCodeUntilUtc = null;
        ResetCodeTries = 0;
        ModifiedOn = DateTime.UtcNow;
    }

    public string? SignInCodeHash { get; private set; }
    public DateTime? SignInCodeUntilUtc { get; private set; }
    public int SignInCodeTries { get; private set; }

    /// <summary>
    /// Uses the same rule as ResetCodesUsedUp, applied to the sign-in counters.
    /// </summary>
    public bool SignInCodesUsedUp(DateTime nowUtc) =>
        SignInCodeTries >= ResetCodeDailyLimit && SignInCodeUntilUtc is { } until && until > nowUtc.AddDays(-1);

    public void StartSignInCode(string? hashedCode, DateTime untilUtc)
    {
        if (!SignInCodeUntilUtc.HasValue || SignInCodeUntilUtc <= DateTime.UtcNow.AddDays(-1)) SignInCodeTries = 0;
        SignInCodeTries++;
        SignInCodeHash = hashedCode;
        SignInCodeUntilUtc = untilUtc;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds to the same counter that StartSignInCode raises, so entry attempts and issued codes
    /// together reach the daily limit.
    /// </summary>
    public void TrySignInCode()
    {
        SignInCodeTries++;
        ModifiedOn = DateTime.UtcNow;
    }

    public void EndSignInCode()
    {
        SignInCodeHash = null;
        SignInCodeUntilUtc = null;
        SignInCodeTries = 0;
        ModifiedOn = DateTime.UtcNow;
    }

    public int ResetCodeTries { get; private set; }

    public bool ResetCodesUsedUp(DateTime nowUtc) =>
        ResetCodeTries >= ResetCodeDailyLimit &&
        ResetCodeUntilUtc is { } until &&
        until > nowUtc.AddDays(-1);   // tries renew the day after the last reset

    public Guid? ClientId { get; private set; }
    public bool IsOwner { get; private set; }

    public Guid? MergedIntoId { get; private set; }
    public DateTime? MergedOn { get; private set; }

    public void JoinClient(Guid clientId)
    {
        if (clientId == Guid.Empty) throw new ArgumentException("Account is required.", nameof(clientId));
        ClientId = clientId;
        ModifiedOn = DateTime.UtcNow;
    }

    public void SetOwner(bool owner)
    {
        IsOwner = owner;
        ModifiedOn = DateTime.UtcNow;
    }

    public static readonly TimeSpan MergedPasswordGrace = TimeSpan.FromDays(60);

    /// <summary>
    /// Refuses its own Id. It drops ownership and all email proof and stamps MergedOn;
    /// UseMergedPassword later clears MergedOn while MergedIntoId stays.
    /// </summary>
    public void MergeInto(Guid personId, DateTime nowUtc)
    {
        if (personId == Id) throw new ArgumentException("Can't merge a person into themselves.", nameof(personId));
        MergedIntoId = personId;
        MergedOn = nowUtc;
        IsOwner = false;
        ForgetEmailProof();
        ModifiedOn = nowUtc;
    }

    public void UseMergedPassword()
    {
        MergedOn = null;
        ModifiedOn = DateTime.UtcNow;
    }

    public void Rename(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username cannot be empty.", nameof(username));
        Username = username.Trim().ToLowerInvariant();
        ModifiedOn = DateTime.UtcNow;
    }

    public Guid? ShopRoleId { get; private set; }

    public void AssignShopRole(Guid? shopRoleId)
    {
        ShopRoleId = shopRoleId;
        ModifiedOn = DateTime.UtcNow;
    }

    internal static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Caps the name at 100 characters. Example: a staff name of 95 characters gives 18 + 95 + 1 =
    /// 114 characters, so the last 14 are cut, including the closing parenthesis. A blank staff
    /// name gives plain "LORNELOR Support".
    /// </summary>
    private static string SupportName(string? staffName)
    {
        var name = string.IsNullOrWhiteSpace(staffName) ? "LORNELOR Support" : $"LORNELOR Support ({staffName.Trim()})";
        return name.Length > 100 ? name[..100] : name;
    }
    /// <summary>
    /// One parsed line of FingerprintKeys, with its fields in the stored order.
    /// </summary>
    public sealed record FingerprintKey(string KeyId, string ProofHash, string ComputerName, DateTime AddedUtc);
}
