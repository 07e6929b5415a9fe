/*
 * Marks a sales lead as won by linking it to an existing customer, after checking the caller's
 * permission, the current company, and that both the lead and the customer belong to that company.
 * The handler returns a failure Result at the first check that fails and saves only when every
 * check passes. The records below carry optional extra fields and named charges for a sales
 * invoice.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Inventory;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Both ids are looked up within the current company; if either is missing, the result is a "not
/// found" failure.
/// </summary>
public sealed record MarkLeadWonCommand(Guid LeadId, Guid CustomerId) : IRequest<Result>;

public sealed class MarkLeadWonCommandHandler : IRequestHandler<MarkLeadWonCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public MarkLeadWonCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(MarkLeadWonCommand request, CancellationToken ct)
    {
        // Converting a lead re-points work onto an existing customer, so
        // the user needs the customer-creation/edit permission (the
        // closest available gate for this lead→customer flow) plus
        // company context.
        if (PermissionGuard.Deny(_currentUser, "CanCreateCustomer",
                "keep leads") is { } denial)
            return Result.Failure(denial);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Soft-deleted leads and leads belonging to another company count as not found.
        if (await _db.Leads.FirstOrDefaultAsync(
                l => l.Id == request.LeadId && l.CompanyId == companyId && !l.IsDeleted, ct)
            is not { } lead)
            return Result.Failure("Lead not found.");

        // Only existence is checked; the customer is not loaded because the lead needs just its
        // id.
        if (!await _db.Customers.AnyAsync(
                c => c.Id == request.CustomerId && c.CompanyId == companyId, ct))
            return Result.Failure("Customer not found.");

        // Falls back to the username when there is no user id; the same string is passed to
        // MarkWon and SaveChangesAsync.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        lead.MarkWon(request.CustomerId, user);
        await _db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}

/// <summary>
/// Every member defaults to null, so callers set only the extras they have.
/// </summary>
public sealed record SalesInvoiceExtrasInput(
    string? CustomerOrderNumber = null,
    DateTime? CustomerOrderDate = null,
    string? DeliveryChallanNumber = null,
    string? BuiltyNumber = null,
    string? Transporter = null,
    string? BuyerAtlStatus = null,
    DateTime? BuyerAtlCheckedOn = null,
    string? AdvanceTaxSection = null,
    string? FbrScenarioId = null,
    bool? BuyerOnIncomeTaxAtl = null,
    DateTime? IncomeTaxAtlCheckedOn = null,
    string? CustomerNote = null,
    string? DeliverTo = null,
    decimal? DeliveryCharges = null,
    Guid? SalesmanId = null,
    string? SalesmanName = null,
    IReadOnlyList<InvoiceChargeInput>? Charges = null,
    IReadOnlyList<InvoiceFieldValue>? CustomFields = null,
    string? Tag = null,
    IReadOnlyList<Guid>? PendingChargeIds = null,
    DateTime? PassDate = null);

public sealed record InvoiceChargeInput(string Name, decimal Amount, string? Description = null);
