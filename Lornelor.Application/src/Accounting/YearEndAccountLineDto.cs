using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>One account's balance inside the year being closed — an income/expense line unless Type is Equity (pre-closing).</summary>
public record YearEndAccountLineDto(string Code, string Name, AccountType Type, decimal Amount);
