/*
 * A MediatR request for advance tax certificates between From and To, answered by a Result
 * carrying company details and the certificate list.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// CustomerIds and Section may be omitted and then default to null.
/// </summary>
public sealed record GetAdvanceTaxCertificatesQuery(
    DateTime From,
    DateTime To,
    IReadOnlyList<Guid>? CustomerIds = null,
    string? Section = null
) : IRequest<Result<AdvanceTaxCertificates>>;

/// <summary>
/// The result repeats From and To.
/// </summary>
public sealed record AdvanceTaxCertificates(
    string CompanyName,
    string CompanyAddress,
    string CompanyNtn,
    DateTime From,
    DateTime To,
    IReadOnlyList<AdvanceTaxCertificate> Certificates
);
