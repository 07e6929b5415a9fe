/*
 * Product CSV columns in declaration order, numbered 0 to 12 from Code to Active; moving a member
 * renumbers every column after it.
 */
using Microsoft.Extensions.DependencyInjection;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Import;
using Lornelor.Application.Features.Inventory;
using MediatR;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Products;

internal enum ProductCsvColumn
{
  Code,   Name,   Barcode,   Description,   CostPrice,   SalePrice,  HsCode,   TaxRate, UnitOfMeasure,  FbrScenario,  MinStock,  ReorderLevel,   Active
}
