using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Shared;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

/// <summary>One FBR Annexure-A purchase row.</summary>
public sealed record FbrPurchaseRow(
    int RowNumber,
    string? InvoiceNo,
    DateTime? InvoiceDate,
    string? SellerRegNo,
    string? SellerName,
    string? SaleType,
    decimal Quantity,
    string? Description,
    string? HsCode,
    string? Rate,
    string? Uom,
    decimal ValueExclTax,
    decimal SalesTax,
    string? SroNo,
    string? ItemSrNo,
    decimal FurtherTax,
    decimal Mrp);
