/*
 * Answers a MediatR query for one customer's details, scoped to the current company. The handler
 * gets the company id from TenantScope and returns its missing-company failure if none is set. It
 * then reads the customer without change tracking, skipping rows flagged IsDeleted, and maps the
 * entity into a CustomerDetailDto wrapped in a success Result.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace Lornelor.Application.Features.Parties;

public record GetCustomerByIdQuery(Guid Id) : IRequest<Result<CustomerDetailDto>>;

public sealed class GetCustomerByIdQueryHandler : IRequestHandler<GetCustomerByIdQuery, Result<CustomerDetailDto>>
{
    private readonly IApplicationDbContext _context;

    public GetCustomerByIdQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<CustomerDetailDto>> Handle(GetCustomerByIdQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<CustomerDetailDto>();

        // Matching on CompanyId as well as Id means an id from another company gives the same
        // not-found failure as an unknown id.
        var c = await _context.Customers.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, cancellationToken);

        if (c is null)
            return Result.Failure<CustomerDetailDto>("Customer not found.");

        // RouteId, ShopType and CreditDays are set through an object initializer after the
        // constructor call.
        return Result.Success(new CustomerDetailDto(
            c.Id, c.Code, c.Name, c.Phone, c.Email, c.Address, c.NTNCNIC, c.Province, c.RegistrationType,
            c.CreditLimit, c.OutstandingBalance, c.IsActive,
            SalesTaxRegistrationNo: c.SalesTaxRegistrationNo, Cnic: c.Cnic, City: c.City, AdvanceTaxSection: c.AdvanceTaxSection,
            EditStamp: UpdateCustomerCommandHandler.StampOf(c),
            PrintName: c.PrintName,
            ParentCustomerId: c.ParentCustomerId)
        {
            RouteId = c.RouteId,
            ShopType = c.ShopType,
            CreditDays = c.CreditDays
        });
    }
}
