/*
 * Declares a parameterless request for the chart of accounts as account DTOs.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

public record GetChartOfAccountsQuery : IRequest<Result<IReadOnlyList<AccountDto>>>;
