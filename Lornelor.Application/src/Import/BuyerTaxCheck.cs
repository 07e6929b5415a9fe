using MediatR;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

/// <summary>Whether an FBR check said "yes" for a buyer — null when the answer is unknown.</summary>
public sealed record BuyerTaxStatus(bool? SalesTaxActive, bool? IncomeTaxActive);

/// <summary>
/// The bridge from the pure planner to the FBR feeds: checks the buyer's Active Taxpayer (STRN) and
/// Income-Tax (ATL) status. Each feed's failure is its own null.
/// </summary>
public sealed class BuyerTaxCheck(ISender sender) : IBuyerTaxCheck
{
    // 15 s per lookup. A timeout is just a null status.
    private static readonly TimeSpan BuyerLookupTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// With no usable number, neither feed is queried and both statuses are unknown.
    /// </summary>
    public async Task<BuyerTaxStatus> CheckAsync(Customer customer, DateTime date, CancellationToken ct)
    {
        // The CNIC counts too.
        var numbers = SalesTaxAtlCheck.NumbersOf(customer.NTNCNIC, customer.Cnic, customer.SalesTaxRegistrationNo);
        if (numbers.Count == 0) return new BuyerTaxStatus(null, null);

        // Income-tax (ATL) status first; then STRN, where one YES is enough.
        bool? income = null;
        // A failed result or an exception leaves income null. The filter lets the caller's own
        // cancellation propagate.
        try
        {
            var atl = await sender.Send(new CheckIncomeTaxAtlQuery(numbers), ct);
            if (atl.IsSuccess) income = atl.Value.OnList;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }

        bool? sales = null;
        foreach (var number in numbers)
        {
            try
            {
                // Each number gets its own 15-second limit, linked to the caller's token. A
                // timeout is swallowed by the catch below, because the caller's token is not
                // cancelled.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(BuyerLookupTimeout);
                var result = await sender.Send(new CheckActiveTaxpayerQuery(number, date), timeout.Token);
                var status = result.IsSuccess ? ActiveTaxpayerStatus.Parse(result.Value) : null;
                // One active number is enough, so the remaining numbers are not checked.
                if (status == true) return new BuyerTaxStatus(true, income);
                // A "no" is kept but can still be overridden by a later "yes". Unknown answers
                // leave sales unchanged, so it stays null if no feed answered.
                if (status == false) sales = false;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
        }
        return new BuyerTaxStatus(sales, income);
    }
}
