namespace Lornelor.Domain.Enums;

/// <summary>
/// A person's role in a business. Administrator, Manager, Salesman and Cashier are the roles; the
/// other names are the same roles as they are called in parts of the product.
/// </summary>
public enum UserRole
{
    None = 0,
    Administrator = 1,
    Manager = 2,
    Salesman = 3,
    Cashier = 4,
    Admin = Administrator,
    admin = Administrator,
    Owner = Administrator,
    owner = Administrator,
    BusinessOwner = Administrator,
    SuperAdmin = Administrator,
    SystemAdministrator = Administrator,
    CompanyManager = Administrator,
    SalesManager = Manager,
    Supervisor = Manager,
    Approver = Manager,
    Accountant = Manager,
    SalesRepresentative = Salesman,
    Collector = Salesman,
    Staff = Salesman,
    Viewer = Salesman,
    Core = Salesman,
    user = Salesman,
    Receptionist = Cashier
}
