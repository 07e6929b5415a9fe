using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// The bank reconciliations, optionally limited to one bank account, with at
/// most <c>Take</c> of them returned.
/// </summary>
public record GetBankReconciliationsQuery(Guid? BankAccountId = null, int Take = 50)
    : IRequest<Result<IReadOnlyList<BankReconciliationSummaryDto>>>;
