using Lornelor.Application.Common;
using MediatR;
using FluentValidation;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Returns;

/// <summary>
/// Sales is 0 and Purchase is 1, the same numbers as in InvoiceDocumentKind.
/// </summary>
public enum ReturnKind
{
  Sales,
  Purchase,

  /// <summary>The same as Sales: a customer's (sales) return.</summary>
  SalesReturn = Sales,
  /// <summary>The same as Sales: a customer's (sales) return.</summary>
  Customer = Sales
}
