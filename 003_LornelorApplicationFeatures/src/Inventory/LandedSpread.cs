namespace Lornelor.Application.Features.Inventory;

using Lornelor.Application.Features.Common;
using Lornelor.Application.Features.Parties.Commands;
using Lornelor.Domain.Constants;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

/// <summary>
/// ByValue is 0, so an unset spread is ByValue, not ByQuantity.
/// </summary>
public enum LandedSpread
{
   ByValue,
   ByQuantity
}
