/*
 * Declares the MediatR query that asks for one year's budget-versus-actual rows, with the row
 * shape it returns inside a Result.
 */
using MediatR;

using Lornelor.Application.Common;

using Lornelor.Domain.Enums;



namespace Lornelor.Application.Features.Budgeting;



public record BudgetVsActualRowDto(

    string AccountCode,

    string AccountName,

    AccountType AccountType,

    decimal Budget,

    decimal Actual,

    decimal Variance);



public record GetBudgetVsActualQuery(int Year) : IRequest<Result<IReadOnlyList<BudgetVsActualRowDto>>>;
