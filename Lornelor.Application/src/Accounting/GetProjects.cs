using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// One project document, listed in its <see cref="ProjectDto"/>: a sales
/// invoice (<see cref="SalesInvoice"/>, <see cref="IsIncome"/>) or a
/// purchase bill (<see cref="PurchaseBill"/>) that travels under the project.
/// </summary>
public sealed record ProjectDocument(
    string Kind,
    Guid Id,
    string Number,
    DateTime Date,
    decimal Amount)
{
    /// <summary>
    /// IsIncome compares against this exact text, case-sensitively, so documents created with any
    /// other spelling count as costs.
    /// </summary>
    public const string SalesInvoice = "Sales invoice";
    public const string PurchaseBill = "Purchase bill";

    /// <summary>
    /// Every kind except SalesInvoice counts as a cost, including unknown kinds.
    /// </summary>
    public bool IsIncome => Kind == SalesInvoice;
}

/// <summary>
/// A project with its live figures: its documents plus the income and costs
/// booked on it through vouchers.
/// </summary>
public sealed record ProjectDto(
    Guid Id,
    string Code,
    string Name,
    Guid? CustomerId,
    string? CustomerName,
    decimal ContractValue,
    decimal Budget,
    DateTime? StartDate,
    DateTime? EndDate,
    ProjectStatus Status,
    string? Notes,
    Guid CostCentreId,
    IReadOnlyList<ProjectDocument> Documents,
    decimal VoucherIncome,
    decimal VoucherCosts)
{
    /// <summary>Total billed out: invoices plus voucher income on the project.</summary>
    public decimal Income => Documents.Where(d => d.IsIncome).Sum(d => d.Amount) + VoucherIncome;

    /// <summary>Costs: purchase bills plus voucher costs on the project.</summary>
    public decimal Costs => Documents.Where(d => !d.IsIncome).Sum(d => d.Amount) + VoucherCosts;

    /// <summary>
    /// This can be negative: 10,000 income against 12,500 costs gives -2,500.
    /// </summary>
    public decimal Profit => Income - Costs;

    /// <summary>Share of the budget spent so far (0–100+).</summary>
    public decimal BudgetUsedPercent => Budget > 0 ? Math.Round(Costs / Budget * 100, 1) : 0;

    /// <summary>What of the contract value has not been billed out yet.</summary>
    public decimal ToBill => Math.Max(0, ContractValue - Documents.Where(d => d.IsIncome).Sum(d => d.Amount));
}
