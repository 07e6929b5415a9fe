using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A prospect — someone we're selling to who isn't a Customer yet.
    /// Tracks who they are, how they came in, its stage in the pipeline
    /// and the next follow‑up.
    /// </summary>
    public sealed class Lead : BaseEntity
    {
        /// <summary>
        /// CustomerId is set only by MarkWon.
        /// </summary>
        public Guid CompanyId { get; private set; }
        public string Name { get; private set; } = string.Empty;
        public string CompanyName { get; private set; }
        public string Phone { get; private set; }
        public string Email { get; private set; }
        public string City { get; private set; }
        public string Source { get; private set; }            // referral, walk‑in, facebook, …
        public LeadStatus Status { get; private set; }
        public decimal ExpectedValue { get; private set; }
        public string AssignedTo { get; private set; }
        public DateTime? NextFollowUp { get; private set; }
        public string Notes { get; private set; }
        public Guid? CustomerId { get; private set; }
        public string LostReason { get; private set; }

        /// <summary>Logged customer interactions as a JSON blob:
        /// <c>[{ "id","type","summary","outcome","staff","at" }]</c>.</summary>
        public string ActivitiesJson { get; private set; } = "[]";

        private Lead() { }

        public Lead(Guid companyId, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void Update(string name, string companyName, string phone, string email, string city,
                           string source, LeadStatus status, decimal expectedValue, string assignedTo,
                           DateTime? nextFollowUp, string notes, string lostReason, string modifiedBy)
        {
            // Only Name is trimmed without Clean, so a blank name stays an empty string. Other
            // text fields turn blank into null.
            Name = name.Trim();
            CompanyName   = Clean(companyName);
            Phone         = Clean(phone);
            Email         = Clean(email);
            City          = Clean(city);
            Source        = Clean(source);
            // Update accepts any status. Only MarkWon also records the customer it turned into.
            Status        = status;
            ExpectedValue = expectedValue;
            AssignedTo    = Clean(assignedTo);
            // Follow-up dates are kept by day, and null clears the follow-up.
            NextFollowUp  = nextFollowUp?.Date;
            Notes         = Clean(notes);
            LostReason    = Clean(lostReason);
            ModifiedOn    = DateTime.UtcNow;
            ModifiedBy    = modifiedBy;
        }

        /// <summary>Replace the logged activities and refresh the next follow‑up.</summary>
        public void SetActivities(string json, DateTime? nextFollowUp, string modifiedBy)
        {
            // The whole activity list is replaced, not merged. The follow-up is overwritten too,
            // so null clears it.
            ActivitiesJson = json;
            NextFollowUp = nextFollowUp?.Date;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Converted to a Customer – mark the pipeline record won.</summary>
        public void MarkWon(Guid customerId, string modifiedBy)
        {
            // MarkWon leaves the other fields as they are, so an earlier LostReason stays.
            CustomerId = customerId;
            Status = LeadStatus.Won;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Null, empty or whitespace becomes null, and anything else is trimmed, so "  abc "
        /// becomes "abc".
        /// </summary>
        private static string Clean(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
