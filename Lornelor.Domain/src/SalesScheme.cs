using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// A sales scheme — free goods with a purchase, a quantity discount, a value
    /// discount or a flat bonus — for one product, an item group, or (with no
    /// product / group) any product.
    /// </summary>
    public sealed class SalesScheme : BaseEntity
    {
        private SalesScheme() { }

        /// <summary>
        /// A new scheme starts with an empty name, active, with no window and zero quantities.
        /// Update sets the kind and figures.
        /// </summary>
        public SalesScheme(Guid companyId, string deviceId, string createdBy)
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

        /// <summary>Specific product the scheme applies to — null = any product
        /// (or whatever <see cref="ItemGroup"/> selects).</summary>
        public Guid? ProductId { get; private set; }

        /// <summary>Item group the scheme applies to — null = any product / ignored
        /// when a specific product is set.</summary>
        public string ItemGroup { get; private set; }

        public SchemeKind Kind { get; private set; }

        /// <summary>Percentage (discounts) or flat amount (bonus).</summary>
        public decimal Value { get; private set; }

        /// <summary>BuyGetFree: buy N… get M free.</summary>
        public decimal BuyQuantity { get; private set; }
        public decimal FreeQuantity { get; private set; }

        /// <summary>Minimum qty on the line before a discount kicks in. 0 = any.</summary>
        public decimal MinQuantity { get; private set; }

        /// <summary>Outlet types the scheme is published to — e.g. <c>["Cosmetic","Sports"]</c>.
        /// Empty applies to every kind of business. Combines (unions) with the customer
        /// list: a scheme is offered to a listed customer *or* to any customer whose type
        /// is selected here.</summary>
        public string ShopTypesJson { get; private set; } = "[]";

        public void SetShopTypes(string shopTypesJson, string modifiedBy)
        {
            ShopTypesJson = shopTypesJson;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>JSON array of customer ids, or "[]" — empty means every customer.</summary>
        public string CustomerIdsJson { get; private set; } = "[]";

        /// <summary>
        /// Every field is stored whatever the Kind, so quantities left from an earlier kind stay on
        /// the row. For buy 10 get 1 free, BuyQuantity is 10 and FreeQuantity is 1.
        /// </summary>
        public void Update(string name, bool isActive, DateTime? validFrom, DateTime? validTo,
                           Guid? productId, string itemGroup, SchemeKind kind, decimal value,
                           decimal buyQuantity, decimal freeQuantity, decimal minQuantity,
                           string customerIdsJson, string modifiedBy)
        {
            Name = name.Trim();
            IsActive = isActive;
            ValidFrom = validFrom?.Date;
            ValidTo = validTo?.Date;
            ProductId = productId;
            // A blank or whitespace group is stored as null, which means no group.
            ItemGroup = string.IsNullOrWhiteSpace(itemGroup) ? null : itemGroup.Trim();
            Kind = kind;
            // Whether Value is read as a percentage or an amount depends on Kind, not on anything
            // stored here.
            Value = value;
            BuyQuantity = buyQuantity;
            FreeQuantity = freeQuantity;
            MinQuantity = minQuantity;
            // This replaces the customer list whole. ShopTypesJson keeps its own setter and is not
            // touched by Update.
            CustomerIdsJson = customerIdsJson;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
