using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>One withholding certificate: the parties and periods recorded for a supplier under a section.</summary>
public sealed record WhtCertificate(
    Guid PartyId,
    string PartyCode,
    string PartyName,
    string? PartyAddress,
    string? NationalTaxNumber,
    string? Cnic,
    string Section,
    string? Nature,
    DateTime From,
    DateTime To,
    decimal TaxDeducted,
    decimal Gross,
    IReadOnlyList<WhtCertificateVoucherLine> Lines,
    IReadOnlyList<WhtCertificateMonth> Months,
    string? SalesTaxRegistrationNo = null)
{
    /// <summary>True for the Sales Tax withholding, section 3(7).</summary>
    public bool IsSalesTax => Section == "3(7)";

    /// <summary>The section as it must be printed; the Sales Tax one is not a Section 153 section.</summary>
    public string PrintedSection => IsSalesTax ? "3(7) of the Sales Tax Act, 1990 (Eleventh Schedule)" : Section;
}

/// <summary>
/// The tax certificates for a date range: one per supplier withheld from, for the
/// withholding section, with the company the certificates are issued by.
/// </summary>
/// <param name="CompanyName">The company issuing the certificates.</param>
/// <param name="CompanyAddress">Its address.</param>
/// <param name="EmployerTaxId">Its NTN (or CNIC), as the withholding agent.</param>
/// <param name="From">The range's first day.</param>
/// <param name="To">Its last.</param>
public sealed record WhtCertificates(
    string CompanyName,
    string? CompanyAddress,
    string? EmployerTaxId,
    DateTime From,
    DateTime To,
    IReadOnlyList<WhtCertificate> Certificates);

/// <summary>
/// Builds the withholding tax certificates for a date range.
/// </summary>
public sealed record GetWithholdingTaxCertificatesQuery(DateTime From, DateTime To)
    : IRequest<Result<WhtCertificates>>;
