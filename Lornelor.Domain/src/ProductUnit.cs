/*
 * Represents a named unit of measure owned by a company, with an optional symbol and an active
 * flag that starts true. The constructor requires a name. Update applies only the arguments that
 * are not null, then stamps the audit fields.
 */
namespace Lornelor.Domain.Entities
{
    public sealed class ProductUnit : BaseEntity
    {
        public string Name { get; private set; } = string.Empty;
        public bool IsActive { get; private set; } = true;

        private ProductUnit() { }

        public ProductUnit(Guid companyId, string name, string? symbol,
            string deviceId, string createdBy)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Unit name is required.", nameof(name));
            CompanyId = companyId;
            Name = name.Trim();
            // Unlike Update, a whitespace-only symbol is kept here as an empty string after
            // trimming, not as null.
            Symbol = symbol?.Trim();
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string? Symbol { get; private set; }

        public void Update(string? name, string? symbol, bool? isActive, string modifiedBy)
        {
            if (name != null)
            {
                // A null name keeps the current name, while an empty or blank name throws before
                // any field is changed.
                if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Unit name cannot be empty.", nameof(name));
                Name = name.Trim();
            }
            // An empty symbol clears it to null.
            if (symbol != null) Symbol = string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim();
            if (isActive.HasValue) IsActive = isActive.Value;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
