/*
 * Declares an immutable row record for an advance-tax report, one row per document, with a flag
 * marking returns.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// The supplier tax numbers and bill number are nullable, so a row may lack them.
/// </summary>
public record AdvanceTaxCollectedRowDto(
    Guid DocumentId,
    bool IsReturn,
    DateTime Date,
    string DocumentNumber,
    string SupplierName,
    string? SupplierNtn,
    string? SupplierCnic,
    string? SupplierBillNumber,
    string Section,
    decimal ValueIncludingTaxes,
    decimal Rate,
    decimal AdvanceTax);
