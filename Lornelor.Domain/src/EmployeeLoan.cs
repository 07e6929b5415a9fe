/*
 * Records one employee loan, salary advance or withheld wage, checked as it is built. The
 * constructor validates the document number, amount and instalment, trims the text fields and
 * drops the time from the date. Two later calls change it: SetJournalEntry links the entry that
 * books it, and SetInstalment changes the monthly instalment. Both calls stamp ModifiedOn and
 * ModifiedBy, while the constructor sets only ModifiedBy, to the creator.
 */
using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A loan or salary advance to an employee, or a wage withheld.
    /// </summary>
    public sealed class EmployeeLoan : BaseEntity
    {
        /// <summary>
        /// This constructor leaves every property at its default and runs none of the checks, so
        /// outside code can only build a loan through the validating constructor below.
        /// </summary>
        private EmployeeLoan() { }

        public EmployeeLoan(Guid companyId, string documentNumber, Guid employeeId,
            string employeeName, EmployeeLoanKind kind, EmployeeLoanEntry entry,
            DateTime date, decimal amount, decimal monthlyInstalment,
            Guid? accountId, string? notes, string deviceId, string createdBy)
        {
            // Whitespace-only numbers are refused as well as null or empty ones. A valid number is
            // stored trimmed, so "  L-7 " becomes "L-7".
            if (string.IsNullOrWhiteSpace(documentNumber))
                throw new ArgumentException("Document number is required.", nameof(documentNumber));
            // Zero and negative amounts are both rejected, so every stored amount is positive and
            // a repayment has to be told apart by Entry rather than by sign.
            if (amount <= 0) throw new ArgumentException("Enter the amount.", nameof(amount));
            // Zero passes and means the instalment is taken off by hand; only negatives fail.
            if (monthlyInstalment < 0)
                throw new ArgumentException("The instalment can't be below zero.",
                    nameof(monthlyInstalment));

            CompanyId = companyId;
            DocumentNumber = documentNumber.Trim();
            EmployeeId = employeeId;
            // A null name is stored as an empty string instead of throwing.
            EmployeeName = (employeeName ?? string.Empty).Trim();
            Kind = kind;
            Entry = entry;
            Date = date.Date;
            Amount = amount;
            // A repayment carries no instalment of its own.
            MonthlyInstalment = entry == EmployeeLoanEntry.Repaid ? 0 : monthlyInstalment;
            AccountId = accountId;
            // Blank notes become null, so a stored note is either null or trimmed text.
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid EmployeeId { get; private set; }
        public string EmployeeName { get; private set; } = string.Empty;
        public EmployeeLoanKind Kind { get; private set; }
        public EmployeeLoanEntry Entry { get; private set; }
        public DateTime Date { get; private set; }
        public decimal Amount { get; private set; }

        /// <summary>
        /// What is taken off the balance each month. Zero leaves it to be taken
        /// off by hand.
        /// </summary>
        public decimal MonthlyInstalment { get; private set; }
        public Guid? AccountId { get; private set; }
        public string? Notes { get; private set; }
        public Guid? JournalEntryId { get; private set; }

        /// <summary>
        /// Overwrites any earlier journal link without looking at it.
        /// </summary>
        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// The instalment an advance is taken off by each month. Never below zero.
        /// </summary>
        public void SetInstalment(decimal monthlyInstalment, string modifiedBy)
        {
            // A negative value is clamped to zero rather than rejected as the constructor does, so
            // -50 is stored as 0.
            MonthlyInstalment = Math.Max(0, monthlyInstalment);
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
