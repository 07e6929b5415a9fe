/*
 * Records one issued refresh token for a user, company and device, holding only its hash. IsActive
 * is worked out at each read, so a token lapses at ExpiresAtUtc without any write.
 */
using System;

namespace Lornelor.Domain.Entities
{
    public sealed class RefreshToken
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid UserId { get; set; }

        public Guid CompanyId { get; set; }

        public string DeviceId { get; set; } = string.Empty;

        public string TokenHash { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

        public DateTime ExpiresAtUtc { get; set; }

        public DateTime? RevokedAtUtc { get; set; }

        public Guid? ReplacedByTokenId { get; set; }

        public bool IsActive => RevokedAtUtc is null && ExpiresAtUtc > DateTime.UtcNow;

        public void Revoke(Guid? replacedBy = null)
        {
            RevokedAtUtc = DateTime.UtcNow;
            // Revoking again overwrites the earlier time and the replacement id.
            ReplacedByTokenId = replacedBy;
        }
    }
}
