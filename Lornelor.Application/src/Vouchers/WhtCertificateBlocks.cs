namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// What a certificate lifts out of its own voucher lines.
///
/// Tax and gross come off the DR cash and CR WHT Payable postings the source
/// already made, not off the source's own totals: the same rule the return's
/// Quarterly reads under, so a certificate cannot disagree with the filing it
/// rolls up into.
/// </summary>
public sealed record WhtCertificateVoucherLine(
    Guid SourceId, DateTime Date, string Number, decimal Gross, decimal Tax)
{
    /// <summary>Tax as a share of gross, in percent rounded to two places; zero without a gross.</summary>
    public decimal Percent => Gross > 0 ? Math.Round(Tax / Gross * 100, 2) : 0;
}

public sealed record WhtCertificateMonth(DateTime Month, decimal Tax);
