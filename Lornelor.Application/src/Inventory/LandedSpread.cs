/*
 * Two spread bases, with ByValue numbered zero and so the default.
 */
namespace Lornelor.Application.Features.Inventory;

using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

public enum LandedSpread
{
   ByValue,
   ByQuantity
}
