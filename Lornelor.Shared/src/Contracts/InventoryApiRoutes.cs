/*
 * Defines the relative HTTP route paths of the inventory API as string constants, each starting
 * with "api/" and having no leading slash. Because they are const, each value is copied into any
 * assembly that reads it at compile time, so a changed path reaches those assemblies only after
 * they are rebuilt.
 */
namespace Lornelor.Shared.Contracts;

public static class InventoryApiRoutes
{
    public const string Health = "api/health";
    public const string Mediator = "api/mediator";
    /// <summary>
    /// The six authentication routes share the api/auth prefix.
    /// </summary>
    public const string AuthLogin = "api/auth/login";
    public const string AuthRefresh = "api/auth/refresh";
    public const string AuthRegister = "api/auth/register";
    public const string AuthChangePassword = "api/auth/change-password";
    public const string AuthCompletePasswordChange = "api/auth/complete-password-change";
    public const string AuthLogout = "api/auth/logout";
    public const string Users = "api/users";
    public const string Company = "api/company";
    /// <summary>
    /// The Company constant is not used to build this path; it is a full literal, so renaming
    /// Company leaves it unchanged.
    /// </summary>
    public const string CompanyLogo = "api/company/logo";
    public const string Products = "api/products";
    public const string Services = "api/services";
    public const string Customers = "api/customers";
    public const string Suppliers = "api/suppliers";
    /// <summary>
    /// Categories, brands, units and warehouses sit under api/master rather than directly under
    /// api.
    /// </summary>
    public const string Categories = "api/master/categories";
    public const string Brands = "api/master/brands";
    public const string Units = "api/master/units";
    public const string Warehouses = "api/master/warehouses";
    public const string Inventory = "api/inventory";
    public const string Purchases = "api/purchases";
    public const string Sales = "api/sales";
    public const string Pos = "api/pos";
    public const string Accounting = "api/accounting";
    public const string Dashboard = "api/dashboard";
    public const string Audit = "api/audit";
}
