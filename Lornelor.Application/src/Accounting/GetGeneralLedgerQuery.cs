using Microsoft.EntityFrameworkCore;
using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

/// <summary>Returns all journal lines for an account (or all accounts) between two dates.</summary>
public record GetGeneralLedgerQuery(
    string? AccountCode = null,
    DateTime? From = null,
    DateTime? To = null)
    : IRequest<Result<IReadOnlyList<LedgerLineDto>>>;
