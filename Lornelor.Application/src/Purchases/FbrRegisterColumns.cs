/*
 * Numeric column positions of five fields in an FBR register; gaps between them, such as 17 to 24,
 * belong to columns not named here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Inventory;
using MediatR;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

public static class FbrRegisterColumns
{
   public const int SaleType = 13;
   public const int SellerRegNo = 11;

   public const int Description = 16;
   public const int HsCode = 17;
   public const int SalesTax = 24;
}
