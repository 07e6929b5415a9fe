/*
 * Ties a company's contract to a cost centre, which is fixed at construction. Update rewrites
 * every descriptive field at once: code, name, customer, values, dates, status and notes.
 * SetDocuments replaces the stored document list as raw JSON text. Code and Name stay empty until
 * the first Update call.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class Project : BaseEntity
    {
        public string Code { get; private set; } = string.Empty;
        public string Name { get; private set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty JSON array; SetDocuments stores its text as given without parsing
        /// it.
        /// </summary>
        public string DocumentsJson { get; private set; } = "[]";

        private Project() { }

        /// <summary>
        /// Only ownership and the cost centre are set here. Status keeps the enum's default value
        /// until Update is called.
        /// </summary>
        public Project(Guid companyId, Guid costCentreId, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            CostCentreId = costCentreId;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid? CustomerId { get; private set; }
        public string? CustomerName { get; private set; }
        public decimal ContractValue { get; private set; }
        public decimal Budget { get; private set; }
        public DateTime? StartDate { get; private set; }
        public DateTime? EndDate { get; private set; }
        public ProjectStatus Status { get; private set; }
        public string? Notes { get; private set; }

        /// <summary>Cost centre that belongs to this project.</summary>
        public Guid CostCentreId { get; private set; }

        public void Update(string code, string name, Guid? customerId, string? customerName,
            decimal contractValue, decimal budget, DateTime? startDate, DateTime? endDate,
            ProjectStatus status, string? notes, string modifiedBy)
        {
            // Every field is overwritten, so callers must pass current values for anything they
            // want to keep. Blank customer names and notes become null.
            Code = code.Trim();
            Name = name.Trim();
            CustomerId = customerId;
            CustomerName = string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim();
            ContractValue = contractValue;
            Budget = budget;
            // Time of day is dropped, e.g. 14:30 on a given day is stored as midnight of that same
            // day.
            StartDate = startDate?.Date;
            EndDate = endDate?.Date;
            Status = status;
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public void SetDocuments(string json, string modifiedBy)
        {
            DocumentsJson = json;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
