namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The supplier's STORED income-tax category - THE stamp.
///
/// A stamp, not a live lookup. The caller reads it once (opening the supplier
/// form, picking the supplier on invoice or payment entry) and carries it on
/// the draft; the saved row freezes it. Alongside the answer it carries when
/// it was checked and the date of the list it was checked against, which the
/// invoice and payment print on the same line.
/// </summary>
public sealed record SupplierAtlStamp(bool? OnList, DateTime CheckedAt, DateTime? ListDate)
{
    public string Status => PayeeAtl.StatusOf(OnList);
}

/// <summary>
/// The supplier's income-tax ATL answer, stamped with the time of the check
/// and the date of the list.
/// </summary>
public sealed record GetSupplierIncomeTaxAtlStatusQuery(Guid SupplierId)
    : MediatR.IRequest<Lornelor.Application.Common.Result<SupplierAtlStamp>>;

/// <summary>
/// Without a register, OnList and ListDate are null, but CheckedAt is still stamped.
/// </summary>
public sealed class GetSupplierIncomeTaxAtlStatusQueryHandler(
    Lornelor.Application.Common.Interfaces.IApplicationDbContext db,
    Lornelor.Application.Common.Interfaces.IDateTimeProvider clock,
    Lornelor.Application.Features.Fbr.IIncomeTaxAtl? atl = null)
    : MediatR.IRequestHandler<GetSupplierIncomeTaxAtlStatusQuery,
        Lornelor.Application.Common.Result<SupplierAtlStamp>>
{
    public async Task<Lornelor.Application.Common.Result<SupplierAtlStamp>> Handle(
        GetSupplierIncomeTaxAtlStatusQuery request, CancellationToken ct)
    {
        // Runs the inner handler directly rather than through MediatR. That handler only ever
        // returns Success, so Value is read unchecked.
        var result = await new GetSupplierIncomeTaxAtlQueryHandler(db, atl)
            .Handle(new GetSupplierIncomeTaxAtlQuery(request.SupplierId), ct);
        var on = result.Value;

        // The date FBR published its register, since the saved answer is
        // against that register and not against today's. Recorded only when
        // the check gave a definite answer.
        DateTime? listDate = null;
        // A failure reading the register's info leaves ListDate empty and does not fail the stamp.
        try { if (on is not null) listDate = atl?.Info.ListDate; }
        catch (Exception) { listDate = null; }

        // CheckedAt is the local time of the check, stamped even when the answer is unknown.
        return Lornelor.Application.Common.Result.Success(
            new SupplierAtlStamp(on, clock.LocalNow, listDate));
    }
}
