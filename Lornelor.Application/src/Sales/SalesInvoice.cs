/*
 * Sales enums, plus a hook for asking the user to confirm.
 */
using Lornelor.Application.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Error and Failed share the value 2, so they compare equal and ToString may print either name.
/// </summary>
public enum FbrPostingState { NotPosted, Posted, Failed, Error = Failed }

public enum AdvanceTaxKind { None, Section236G, Section236H }

public enum BlockKind { Customer, Supplier, Item }

public interface IUserConfirmation
{
  void Ask(string kind, string title, string question);
}
