using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Sales;

/// <summary>One commissioned employee (manager/agent) and their % of the order amount (or of payment).</summary>
public sealed record SalesmanRule(Guid EmployeeId, string Name, decimal Percent, bool OnCollections);

/// <summary>The tenant's sales-commission rule book. <see cref="Salesmen"/> govern which employee gets which %;
/// <see cref="CustomerSalesman"/> maps customer → commissioned employee.</summary>
public sealed record SalesCommissionOptions
{
    /// <summary>
    /// Each rule carries its own percentage and whether it is paid on collections.
    /// </summary>
    public List<SalesmanRule> Salesmen { get; init; }
    /// <summary>
    /// Keyed by customer id, so each customer maps to at most one commissioned employee.
    /// </summary>
    public Dictionary<Guid, Guid> CustomerSalesman { get; init; }
}
