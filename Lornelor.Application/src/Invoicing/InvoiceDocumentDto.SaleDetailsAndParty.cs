using MediatR;
using Lornelor.Application.Common.Models;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// The sale details captured against an invoice: the order, delivery and despatch references entered on the document and the
/// buyer's tax-status details, carried into the invoice printed for the buyer.
/// </summary>
public record InvoiceSaleDetailsDto(
    string? Term,
    string? CustomerOrderNumber,
    DateTime? CustomerOrderDate,
    string? DeliveryChallanNumber,
    string? BuiltyNumber,
    string? Transporter,
    string? BuyerAtlStatus,
    DateTime? BuyerAtlCheckedOn,
    string? AdvanceTaxSection = null,
    bool? BuyerOnIncomeTaxAtl = null,
    DateTime? IncomeTaxAtlCheckedOn = null,
    string? Salesperson = null,
    DateTime? PassDate = null);

/// <summary>
/// A document party's details as printed: the name, code and contact details, plus the party's registration numbers
/// (tax number, sales tax registration, CNIC). The optional numbers are null when the party does not hold the registration.
/// </summary>
public record InvoicePartyDocumentDto(
    string Name,
    string? Code,
    string? Phone,
    string? Email,
    string? Address,
    string? TaxNumber = null,
    string Province = "",
    string? SalesTaxRegistrationNo = null,
    string? Cnic = null,
    string? City = null);
