namespace Lornelor.Domain.Enums;

/// <summary>
/// A person's role in a business. Administrator, Manager, Salesman and Cashier are the roles; the
/// other names are the same roles as they are called in parts of the product.
/// </summary>
/// <remarks>The other names are declared in this order so that ToString and the JSON name give each
/// value its own name.</remarks>
public enum UserRole
{
    Receptionist = Cashier,
    Accountant = Manager,
    Collector = Salesman,
    Viewer = Salesman,
    SalesRepresentative = Salesman,
    SuperAdmin = Administrator,
    Owner = Administrator,
    CompanyManager = Administrator,
    admin = Administrator,
    BusinessOwner = Administrator,
    None = 0,
    Administrator = 1,
    Core = Salesman,
    owner = Administrator,
    SalesManager = Manager,
    SystemAdministrator = Administrator,
    Supervisor = Manager,
    user = Salesman,
    Manager = 2,
    Salesman = 3,
    Cashier = 4,
    Approver = Manager,
    Admin = Administrator,
    Staff = Salesman
}
