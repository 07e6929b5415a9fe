namespace Lornelor.Application.Features.Vouchers;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Features.Fbr;

/// <summary>
/// Is the supplier on the FBR Active Taxpayers List for income tax, right
/// now?
///
/// Never throws: a missing supplier or an absent or unavailable register
/// reads as null (unknown), sharing the number rules of SalesTaxAtlCheck.
///
/// Any of the supplier's numbers on the list -> true; otherwise at least one
/// number conclusively absent -> false; otherwise -> null.
/// </summary>
public sealed record GetSupplierIncomeTaxAtlQuery(Guid SupplierId)
    : MediatR.IRequest<Lornelor.Application.Common.Result<bool?>>;

public sealed class GetSupplierIncomeTaxAtlQueryHandler(
    Lornelor.Application.Common.Interfaces.IApplicationDbContext db,
    Lornelor.Application.Features.Fbr.IIncomeTaxAtl? atl = null)
    : MediatR.IRequestHandler<GetSupplierIncomeTaxAtlQuery, Lornelor.Application.Common.Result<bool?>>
{
    public async Task<Lornelor.Application.Common.Result<bool?>> Handle(
        GetSupplierIncomeTaxAtlQuery request, CancellationToken ct)
    {
        var supplier = await db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId, ct);
        // A missing supplier or an absent register answers unknown, not failure.
        if (supplier is null || atl is null)
            return Lornelor.Application.Common.Result.Success<bool?>(null);

        bool? knownAbsent = null;
        // Numbers are tried in the order NumbersOf yields them, and the first one found on the
        // list ends the loop.
        foreach (var n in SalesTaxAtlCheck.NumbersOf(
            supplier.NTNCNIC, supplier.Cnic, supplier.SalesTaxRegistrationNo))
        {
            bool? hit;
            try { hit = atl.Contains(n); }
            catch (Exception) { hit = null; }       // unavailable -> never throws
            if (hit == true) return Lornelor.Application.Common.Result.Success<bool?>(true);
            // One number giving a definite false outweighs another giving null. For example, a
            // throw on the first and false on the second gives false.
            if (hit == false) knownAbsent = false;  // conclusive, not unknown
        }
        // No numbers at all, or only failed lookups, leave the answer null.
        return Lornelor.Application.Common.Result.Success<bool?>(knownAbsent);
    }
}
