using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// Salary payment to an employee.
    /// </summary>
    public sealed class SalaryPayment : BaseEntity
    {
        private SalaryPayment() { }

        public SalaryPayment(
            Guid companyId,
            string documentNumber,
            Guid employeeId,
            string employeeName,
            decimal grossAmount,
            decimal deductions,
            DateTime paymentDate,
            string periodLabel,
            string deviceId,
            string createdBy)
        {
            if (string.IsNullOrWhiteSpace(documentNumber)) throw new ArgumentException("Document number is required.", nameof(documentNumber));
            // Together these checks keep NetAmount between 0 and gross. A gross of 50,000 with
            // 8,000 deductions nets 42,000, and deductions equal to gross net 0.
            if (grossAmount <= 0) throw new ArgumentException("Gross salary must be greater than zero.", nameof(grossAmount));
            if (deductions < 0 || deductions > grossAmount) throw new ArgumentException("Deductions must be between zero and the gross amount.", nameof(deductions));

            CompanyId = companyId;
            // The blank check above runs first, so Trim never sees null here.
            DocumentNumber = documentNumber.Trim();
            EmployeeId = employeeId;
            // A null name is stored as an empty string, not null.
            EmployeeName = (employeeName ?? string.Empty).Trim();
            GrossAmount = grossAmount;
            Deductions = deductions;
            // NetAmount is fixed here. None of the later setters recompute it, even when they
            // change the breakdown.
            NetAmount = grossAmount - deductions;
            PaymentDate = paymentDate.Date;
            // A blank label is stored as null rather than as an empty or whitespace string.
            PeriodLabel = string.IsNullOrWhiteSpace(periodLabel) ? null : periodLabel.Trim();
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;

        public Guid EmployeeId { get; private set; }
        public string EmployeeName { get; private set; } = string.Empty;

        public decimal GrossAmount { get; private set; }
        public decimal Deductions { get; private set; }
        public decimal NetAmount { get; private set; }

        public DateTime PaymentDate { get; private set; }
        public string PeriodLabel { get; private set; }

        /// <summary>
        /// Journal entry that books the cost, when one has been stamped on.
        /// </summary>
        public Guid? JournalEntryId { get; private set; }

        /// <summary>First of the salary month this payment covers. Lets an
        /// employee's payroll for a month be found in full — the basic, every
        /// earning and every deduction — rather than only the largest line.</summary>
        public DateTime? PeriodMonth { get; private set; }

        /// <summary>
        /// Defaults to true until SetBreakdown says otherwise.
        /// </summary>
        public bool IncludesSalary { get; private set; } = true;

        public decimal Bonus { get; private set; }
        public decimal IncomeTax { get; private set; }
        public decimal EobiEmployee { get; private set; }
        public decimal EobiEmployer { get; private set; }
        public decimal OtherDeductions { get; private set; }

        /// <summary>
        /// The breakdown figures are stored as given. Deductions and NetAmount are not derived from
        /// them.
        /// </summary>
        public void SetBreakdown(DateTime? periodMonth, bool includesSalary, decimal bonus, decimal incomeTax,
                                 decimal eobiEmployee, decimal eobiEmployer, decimal otherDeductions,
                                 string modifiedBy)
        {
            // Any day in the month is snapped to the first, so 17 March becomes 1 March. Null
            // stays null.
            PeriodMonth = periodMonth?.Date is { } d ? new DateTime(d.Year, d.Month, 1) : (DateTime?)null;
            IncludesSalary = includesSalary;
            Bonus = bonus;
            IncomeTax = incomeTax;
            EobiEmployee = eobiEmployee;
            EobiEmployer = eobiEmployer;
            OtherDeductions = otherDeductions;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Provident fund — the employee's own share (deducted) and the
        /// employer's share (expense). Stamped on after construction, like the
        /// rest of the breakdown.</summary>
        public decimal PfEmployee { get; private set; }
        public decimal PfEmployer { get; private set; }

        public void SetProvidentFund(decimal employeeShare, decimal employerShare, string modifiedBy)
        {
            PfEmployee = employeeShare;
            PfEmployer = employerShare;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>The payroll run this payment belongs to, plus the computed
        /// statement — absent on rows from the standalone salary screen.</summary>
        public Guid? PayrollRunId { get; private set; }
        public string ItemsJson { get; private set; }
        public decimal UnpaidDays { get; private set; }
        /// <summary>
        /// Null until SetRunDetails runs, which always stores a value.
        /// </summary>
        public decimal? TaxableAmount { get; private set; }

        /// <summary>Stamps the run, the full statement and the taxable salary on
        /// after construction, like the rest of the breakdown.</summary>
        public void SetRunDetails(Guid? payrollRunId, string itemsJson, decimal unpaidDays,
                                  decimal taxableAmount, string modifiedBy)
        {
            PayrollRunId = payrollRunId;
            ItemsJson = itemsJson;
            UnpaidDays = unpaidDays;
            TaxableAmount = taxableAmount;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Replaces any entry id stamped earlier.
        /// </summary>
        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
