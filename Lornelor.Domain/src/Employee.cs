using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A payroll employee for the company — the employee master rundown's
    /// Payroll block drives from (salary, task/area, inactive + resigned).
    /// </summary>
    public sealed class Employee : BaseEntity
    {
        public Guid CompanyId { get; private set; }

        /// <summary>Employee / P-code.</summary>
        public string Code { get; private set; } = string.Empty;
        public string Name { get; private set; } = string.Empty;

        /// <summary>Task / area the employee sits in.</summary>
        public string? Designation { get; private set; }

        /// <summary>Basic salary — the mainstay of the month's net pay.</summary>
        public decimal BasicSalary { get; private set; }
        public bool IsActive { get; private set; }

        /// <summary>Date of resignation / leaving (rundown snapshot field).</summary>
        public DateTime? ResignedOn { get; private set; }
        public string? InactiveReason { get; private set; }

        /// <summary>Monthly allowances added onto basic — full month only.</summary>
        public decimal MonthlyAllowances { get; private set; }
        public string? Cnic { get; private set; }

        /// <summary>Date they joined — the payslip start-date rule reads it.</summary>
        public DateTime? JoinedOn { get; private set; }

        /// <summary>Whether income tax is withheld for them at all.</summary>
        public bool IncomeTaxApplies { get; private set; } = true;

        /// <summary>EOBI flag — the company's EOBI per-run setting still has
        /// to be on as well (the rundown's one-switch rule).</summary>
        public bool EobiApplies { get; private set; }

        // Opening tax carry-forward (manual entry) — the year-to-date running
        // totals brought in mid-year so this year's withholding smooths right.
        public int? OpeningTaxYear { get; private set; }
        public decimal OpeningTaxableSalary { get; private set; }
        public decimal OpeningTaxDeducted { get; private set; }

        /// <summary>Normalized login email — null until issued (capital user
        /// create / admin's own account). Unique company-wide; partial index.</summary>
        public string? Email { get; private set; }
        public void SetEmail(string? email, string modifiedBy)
        { Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(); ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

        // Contact / ops details (salary invoice format).
        public string? Department { get; private set; }
        public string? Phone { get; private set; }
        public string? BankAccount { get; private set; }
        public void SetContactDetails(string? department, string? phone, string? bankAccount, string modifiedBy)
        {
            Department = string.IsNullOrWhiteSpace(department) ? null : department.Trim();
            Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
            BankAccount = string.IsNullOrWhiteSpace(bankAccount) ? null : bankAccount.Trim();
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        // === Provident Fund (per-employee contribution ledger, doc/PROVIDENT_FUND.md) ===

        /// <summary>
        ///   Whether this employee contributes to the company's recognized PF
        ///   fund.
        /// </summary>
        public bool PfApplies { get; private set; }

        // Opening carry-forward (manual entry) — the balances and last-posted
        // date a company brings in mid-stream, so cards run from go-live.
        public decimal PfOpeningEmployee { get; private set; }
        public decimal PfOpeningEmployer { get; private set; }
        public DateTime? PfOpeningDate { get; private set; }

        public void SetProvidentFund(bool applies, decimal openingEmployee, decimal openingEmployer, DateTime? openingDate, string modifiedBy)
        {
            PfApplies = applies;
            // Negative openings are clamped to 0 rather than rejected.
            PfOpeningEmployee = Math.Max(0m, openingEmployee);
            PfOpeningEmployer = Math.Max(0m, openingEmployer);
            // A null date clears the opening date.
            PfOpeningDate = openingDate?.Date;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>
        ///   Matches the ETE device (DeviceEnrolLogNo / the ATTENDLOGS number
        ///   column) — the thumb-scan clock-in's per-person lookup key.
        /// </summary>
        public string? AttendanceId { get; private set; }

        public void SetAttendanceId(string? attendanceId, string modifiedBy)
        { AttendanceId = string.IsNullOrWhiteSpace(attendanceId) ? null : attendanceId.Trim(); ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

        /// <summary>Pay-item lines (allowances + deductions) as JSON — the rundown config.</summary>
        public string? PayItemsJson { get; private set; }

        public void SetPayItems(string? json, string modifiedBy)
        { PayItemsJson = string.IsNullOrWhiteSpace(json) ? null : json; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

        private Employee() { }   // EF materialization

        public Employee(Guid companyId, string code, string name, string? designation,
            decimal basicSalary, string deviceId, string createdBy)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Employee code is required.", nameof(code));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Employee name is required.", nameof(name));
            // Unlike Update, which skips a negative salary, the constructor rejects one outright.
            if (basicSalary < 0m) throw new ArgumentException("Salary cannot be negative.", nameof(basicSalary));
            CompanyId = companyId;
            Code = code.Trim();
            Name = name.Trim();
            Designation = string.IsNullOrWhiteSpace(designation) ? null : designation.Trim();
            BasicSalary = basicSalary;
            // A new employee is active. Income tax applies by default, while EOBI and PF stay off
            // until set.
            IsActive = true;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void Update(string name, string? designation, decimal basicSalary, bool isActive, string modifiedBy)
        {
            // A blank name is ignored and the current name is kept, so Update never leaves Name
            // empty.
            if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
            Designation = string.IsNullOrWhiteSpace(designation) ? null : designation.Trim();
            // A negative salary is skipped without an error, and the current salary stays.
            if (basicSalary >= 0m) BasicSalary = basicSalary;
            // Sets the flag only. ResignedOn and InactiveReason are left as they were, unlike
            // Deactivate and Reactivate, which move all three together.
            IsActive = isActive;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>Marks inactive (soft) and stamps the reason + resignation date.</summary>
        public void Deactivate(DateTime? resignedOn, string? reason, string modifiedBy)
        {
            IsActive = false;
            // The resignation date may be null; the employee is made inactive either way.
            ResignedOn = resignedOn?.Date;
            InactiveReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        public void Reactivate(string modifiedBy)
        {
            // Clears the resignation date and reason, so the earlier leaving record is not kept on
            // the row.
            IsActive = true;
            ResignedOn = null;
            InactiveReason = null;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>Monthly earning/deduction extras (allowances, tax carry-forward context).</summary>
        public void SetPayrollDetails(decimal monthlyAllowances, string? cnic, DateTime? joinedOn, bool incomeTaxApplies, bool eobiApplies,
            int? openingTaxYear, decimal openingTaxableSalary, decimal openingTaxDeducted, string modifiedBy)
        {
            // Negative amounts become 0. OpeningTaxYear is stored without a range check, and null
            // means no carry-forward year.
            MonthlyAllowances = Math.Max(0m, monthlyAllowances);
            Cnic = string.IsNullOrWhiteSpace(cnic) ? null : cnic.Trim();
            // Only the date part is kept, which is the date the payslip start-date rule reads.
            JoinedOn = joinedOn?.Date;
            IncomeTaxApplies = incomeTaxApplies;
            EobiApplies = eobiApplies;
            OpeningTaxYear = openingTaxYear;
            OpeningTaxableSalary = Math.Max(0m, openingTaxableSalary);
            OpeningTaxDeducted = Math.Max(0m, openingTaxDeducted);
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }
    }
}
