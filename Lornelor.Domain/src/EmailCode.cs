using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    ///   One row per one-time email code, for sign-in confirm, password reset or capital user create.
    ///   Only a hash of the code is stored for checking.
    /// </summary>
    public sealed class EmailCode : BaseEntity
    {
        public string Email { get; private set; } = string.Empty;
        public string CodeHash { get; private set; } = string.Empty;

        public EmailCodePurpose Purpose { get; private set; }
        public Guid? UserId { get; private set; }
        public DateTime SentUtc { get; private set; }
        public DateTime UntilUtc { get; private set; }
        public int Tries { get; private set; }              // wrong tries so far
        public DateTime? UsedUtc { get; private set; }      // null until the code is pasted right

        /// <summary>
        ///   Copy of the code text kept for the login problem form. Cleared when the code is used.
        /// </summary>
        public string? SupportCopy { get; private set; }

        public const int Minutes = 10;                      // how long a fresh code stays good
        public const int MaxTries = 5;                      // a fresh code locks after this
        public const int DailyLimit = 5;                    // codes per email per day
        public const int SupportMinutes = 60;               // how long the code copy is kept

        private EmailCode() { }

        public EmailCode(EmailCodePurpose purpose, string email, Guid? userId, string codeHash, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("Email is required.", nameof(email));
            // Only the hash is passed in, so this type never sees the plain code except through
            // KeepForSupport.
            if (string.IsNullOrWhiteSpace(codeHash)) throw new ArgumentException("Code is required.", nameof(codeHash));
            Purpose = purpose;
            Email = email;
            UserId = userId;
            CodeHash = codeHash;
            SentUtc = nowUtc;
            // A code sent at 09:00 is good until 09:10.
            UntilUtc = nowUtc.AddMinutes(Minutes);
        }

        /// <summary>
        /// All three conditions must hold: not used yet, strictly before UntilUtc, and fewer than
        /// MaxTries wrong tries. The fifth wrong try locks the code.
        /// </summary>
        public bool Works(DateTime nowUtc) => UsedUtc == null && UntilUtc > nowUtc && Tries < MaxTries;

        /// <summary>
        /// Not capped; the count can pass MaxTries, and Works stays false once it has.
        /// </summary>
        public void Try() => Tries++;

        public void Use(DateTime nowUtc)
        {
            UsedUtc = nowUtc;
            // The support copy is cleared on use, so the code text is not kept once the code has
            // been used.
            SupportCopy = null;
        }

        /// <summary>Keeps the code text for support and extends its validity to SupportMinutes after sending (doc/ADMIN_CONSOLE.md §3.9).</summary>
        public void KeepForSupport(string lockedCode)
        {
            SupportCopy = lockedCode;
            // Measured from SentUtc, not from now: a code sent at 09:00 stays valid until 10:00.
            // Tries is not reset, so a code at MaxTries still fails Works.
            UntilUtc = SentUtc.AddMinutes(SupportMinutes);
        }
    }
}
