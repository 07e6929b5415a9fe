/*
 * Checks a customer's tax status as of a given date, asynchronously.
 */
namespace Lornelor.Application.Features.Import;

using Lornelor.Domain.Entities;

public interface IBuyerTaxCheck
{
   Task<BuyerTaxStatus> CheckAsync(Customer customer, DateTime date, CancellationToken ct);
}
