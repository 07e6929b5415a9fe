/*
 * Records one provident fund payout to an employee, split into an employee share and an employer
 * share. All validation happens in the constructor. After construction the only mutable field is
 * the journal entry link written by SetJournalEntry.
 */
namespace Lornelor.Domain.Entities
{
    public sealed class ProvidentFundPayout : BaseEntity
    {
        public string DocumentNumber { get; private set; } = string.Empty;
        public string EmployeeName { get; private set; } = string.Empty;

        private ProvidentFundPayout() { }

        public ProvidentFundPayout(Guid companyId, string documentNumber, Guid employeeId,
            string? employeeName, DateTime paymentDate, decimal employeeShare, decimal employerShare,
            Guid? paidFromAccountId, string? notes, string deviceId, string createdBy)
        {
            if (string.IsNullOrWhiteSpace(documentNumber))
                throw new ArgumentException("Document number is required.", nameof(documentNumber));
            // Both shares must be non-negative and their sum must be positive. For example, 0 and
            // 500 is accepted, 0 and 0 throws, and -10 and 50 throws. Every failure is reported
            // against employeeShare.
            if (employeeShare < 0 || employerShare < 0 || employeeShare + employerShare <= 0)
                throw new ArgumentException("Enter the amount paid out.", nameof(employeeShare));
            CompanyId = companyId;
            DocumentNumber = documentNumber.Trim();
            EmployeeId = employeeId;
            // A null employee name is stored as an empty string rather than null.
            EmployeeName = (employeeName ?? string.Empty).Trim();
            // Only the date part of the payment is kept.
            PaymentDate = paymentDate.Date;
            EmployeeShare = employeeShare;
            EmployerShare = employerShare;
            PaidFromAccountId = paidFromAccountId;
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid EmployeeId { get; private set; }
        public DateTime PaymentDate { get; private set; }
        public decimal EmployeeShare { get; private set; }
        public decimal EmployerShare { get; private set; }
        /// <summary>
        /// Computed on each read rather than stored, e.g. shares of 300 and 300 give 600.
        /// </summary>
        public decimal Amount => EmployeeShare + EmployerShare;
        public Guid? PaidFromAccountId { get; private set; }
        public string? Notes { get; private set; }
        public Guid? JournalEntryId { get; private set; }

        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
