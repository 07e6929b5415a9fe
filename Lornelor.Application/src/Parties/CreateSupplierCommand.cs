using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Adds a creditor.
/// </summary>
public record CreateSupplierCommand(
    string Code,
    string Name,
    string? Phone = null,
    string? Email = null,
    string? Address = null,
    decimal CreditLimit = 0m,
    string? NTNCNIC = null,
    string? Province = null,
    string? RegistrationType = null,
    string? SalesTaxRegistrationNo = null,
    string? Cnic = null,
    string? City = null,
    string? PrintName = null) : IRequest<Result<Guid>>, IAffectsDashboardStats;
