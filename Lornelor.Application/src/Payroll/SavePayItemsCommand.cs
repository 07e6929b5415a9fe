using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Replaces the company's pay-component catalogue (e.g. adding a Bonus / Tiffin item).</summary>
public sealed record SavePayItemsCommand(IReadOnlyList<PayItem> Items) : IRequest<Result>;
