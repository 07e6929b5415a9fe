using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    ///   A distributor → principal claim for off-invoice support income:
    ///   trade discount, counter support, one-time courtesy or error support,
    ///   bin-card support (total is advised by the user).
    ///
    ///   The claim's progress (raised → accepted → settled) only drives
    ///   expected-income reporting — the settling debit note does the ledger work.
    /// </summary>
    public sealed class PrincipalClaim : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public string Number { get; private set; } = string.Empty;
        public DateTime Date { get; private set; }
        public Guid SupplierId { get; private set; }

        public PrincipalClaimKind Kind { get; private set; }
        public DateTime? PeriodFrom { get; private set; }
        public DateTime? PeriodTo { get; private set; }
        /// <summary>Claimed amount.</summary>
        public decimal Amount { get; private set; }

        /// <summary>Progress gates — unaccepted claims are expected income, not receivables.</summary>
        public decimal AcceptedAmount { get; private set; }
        public decimal SettledAmount { get; private set; }

        public string? Reference { get; private set; }  // principal's claim / approval no.
        public string? Description { get; private set; }

        /// <summary>Progress is set by the user; the ledger moves sit on the
        /// settling debit notes.</summary>
        public PrincipalClaimStatus Status { get; private set; }

        public DateTime? SettledOn { get; private set; }

        /// <summary>The settling DN document number, once tied to one.</summary>
        public string? DebitNoteNumber { get; private set; }

        private PrincipalClaim() { }

        public PrincipalClaim(Guid companyId, string number, string? deviceId, string createdBy)
        {
            // Date, supplier, kind and amount stay at their defaults until Update is called.
            // Status starts at the enum's default value.
            CompanyId = companyId;
            Number = number;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void Update(DateTime date, Guid supplierId, PrincipalClaimKind kind, DateTime? periodFrom, DateTime? periodTo,
            decimal amount, string? reference, string? description, string modifiedBy)
        {
            Date = date.Date;
            SupplierId = supplierId;
            Kind = kind;
            // Both ends of the period are cut to the date part. Their order is not checked, so
            // From may fall after To.
            PeriodFrom = periodFrom?.Date;
            PeriodTo = periodTo?.Date;
            // The claimed amount only. AcceptedAmount and SettledAmount are set separately through
            // SetStatus.
            Amount = amount;
            Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>Progress update: amounts are the running figure of what
        /// has been accepted / settled to date. A given debit note number
        /// replaces the stored one; null keeps it.</summary>
        public void SetStatus(PrincipalClaimStatus status, decimal acceptedAmount, decimal settledAmount,
            DateTime? settledOn, string? debitNoteNumber, string modifiedBy)
        {
            // Status and the amounts are set independently, so nothing here forces, say,
            // SettledAmount to stay within AcceptedAmount.
            Status = status;
            // These are overwritten, not added to. If 500 was accepted and then 300 more, pass
            // 800.
            AcceptedAmount = acceptedAmount;
            SettledAmount = settledAmount;
            // A null date clears SettledOn. This is unlike the debit note number, where null keeps
            // the stored value.
            SettledOn = settledOn?.Date;
            if (debitNoteNumber != null) DebitNoteNumber = debitNoteNumber;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }
    }
}
