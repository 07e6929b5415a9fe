using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A price list — an alternative selling price for products, offered to
    /// chosen customers (trade price lists, retail-vs-wholesale, …). A product
    /// missing from <see cref="ItemsJson"/> falls back to its own default price.
    /// With no <see cref="CustomerIdsJson"/> it applies to everyone; otherwise only
    /// to the customers it lists.
    /// </summary>
    public sealed class PriceList : BaseEntity
    {
        private PriceList() { }

        /// <summary>
        /// A new list starts with an empty name, active, with no validity window and "[]" for every
        /// JSON field. Update fills in the rest.
        /// </summary>
        public PriceList(Guid companyId, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string Name { get; private set; } = string.Empty;
        public bool IsActive { get; private set; } = true;

        /// <summary>Optional validity window — null on either side means open-ended.</summary>
        public DateTime? ValidFrom { get; private set; }
        public DateTime? ValidTo { get; private set; }

        /// <summary>JSON array of <c>{ "productId": guid, "price": number }</c> — the
        /// list's price for each product. Missing products use their own default.</summary>
        public string ItemsJson { get; private set; } = "[]";

        /// <summary>JSON array of customer ids, or "[]" — empty means every customer.</summary>
        public string CustomerIdsJson { get; private set; } = "[]";

        /// <summary>Outlet types this list is published to — e.g. <c>["Cosmetic","Sports"]</c>.
        /// Empty applies to every kind of shop. Combines (unions) with the customer
        /// list: the price is offered to a listed customer *or* to any customer whose
        /// shop type is selected here.</summary>
        public string ShopTypesJson { get; private set; } = "[]";

        /// <summary>
        /// The JSON is stored as given; it is not parsed or checked here.
        /// </summary>
        public void SetShopTypes(string shopTypesJson, string modifiedBy)
        {
            ShopTypesJson = shopTypesJson;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Update leaves ShopTypesJson alone, so saving through it keeps any shop types set
        /// earlier.
        /// </summary>
        public void Update(string name, bool isActive, DateTime? validFrom, DateTime? validTo,
                           string itemsJson, string customerIdsJson, string modifiedBy)
        {
            // The name is trimmed before it is stored.
            Name = name.Trim();
            IsActive = isActive;
            // Only the date part of each bound is kept, and times are dropped.
            ValidFrom = validFrom?.Date;
            ValidTo = validTo?.Date;
            // Both JSON strings replace the previous values whole, with no merging.
            ItemsJson = itemsJson;
            CustomerIdsJson = customerIdsJson;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
