/*
 * Handles three production-order commands: issuing materials, finishing a batch, and asking for
 * cancellation. Both handlers run in the same order: permission check, company from the tenant
 * scope, loading the order within that company, status check, then stock and journal work inside a
 * try that turns domain and invalid-operation errors into failure results. Issuing draws stock
 * through ProductionIssue, debits the WIP account and credits "1104001" with the cost, and marks
 * the order issued. Completing either reuses the issued figures (order in progress) or issues now.
 * It then books the finished goods and one journal, and marks the order completed.
 */
using System.Linq.Expressions;
using System.Text.Json;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Manufacturing;

/// <summary>
/// Signal that gets a production order's materials issued — stock out, cost to
/// WORK-IN-PROGRESS.
/// </summary>
public sealed class IssueProductionMaterialsCommandHandler : IRequestHandler<IssueProductionMaterialsCommand, Result<ProductionOrderDto>>
{
    /// <summary>
    /// Services set once by the constructor; the handler keeps no other state between calls.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    /// <inheritdoc />
    public IssueProductionMaterialsCommandHandler(
        IApplicationDbContext db,
        IInventoryService inventory,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<Result<ProductionOrderDto>> Handle(
        IssueProductionMaterialsCommand request, System.Threading.CancellationToken ct)
    {
        // Permission is checked before anything is read; a non-null result is the refusal message
        // returned to the caller.
        var denied = PermissionGuard.Deny(_currentUser, nameof(CompanyAccessGroups.CanAdjustStock), "issue materials");
        if (denied is not null) return Result.Failure<ProductionOrderDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ProductionOrderDto>();

        // The lookup is filtered by company and deletion flag, so another company's or a deleted
        // order gives the same "not found" failure.
        var order = await _db.ProductionOrders
            .FirstOrDefaultAsync(o => o.Id == request.OrderId && o.CompanyId == companyId && !o.IsDeleted, ct);
        if (order is null) return Result.Failure<ProductionOrderDto>("Production order not found.");
        // Only a new (planned) order can be issued, which stops the same materials being drawn
        // twice. New orders start as Draft.
        if (order.Status is not (ProductionStatus.Draft or ProductionStatus.Planned))
            return Result.Failure<ProductionOrderDto>("The materials for this order are issued already.");

        // The user id falls back to the username when there is no id; this value is passed to
        // every service call and save.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        try
        {
            // IssueAsync returns the list of materials drawn and their total cost; that list is
            // later stored on the order as JSON.
            var (materials, totalCost) = await ProductionIssue.IssueAsync(_inventory, companyId, order, request.Date, userId, ct);

            Guid? issueJournal = null;
            // With a zero total there is no journal, issueJournal stays null, and the order is
            // still marked issued.
            if (totalCost > 0m)
            {
                await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);
                var wip = await ManufacturingAccounts.WipAsync(_db, companyId, _device.DeviceId, userId, ct);
                // Persists whatever the account calls added to the context before the journal is
                // posted against the WIP account.
                await _db.SaveChangesAsync(userId, ct);

                var product = order.ProductName;
                // The entry balances: with a total of 150 the WIP line is debited 150 and account
                // "1104001" credited 150.
                issueJournal = await _accounting.PostJournalEntryAsync(companyId, request.Date.Date,
                    JournalEntryType.StockAdjustment, $"Materials issued — {order.DocumentNumber} ({product})",
                    new[]
                    {
                        new JournalLineRequest(wip, totalCost, 0m, $"Materials issued — {order.DocumentNumber} ({product})"),
                        new JournalLineRequest("1104001", 0m, totalCost,
                            $"Materials issued — {order.DocumentNumber} ({product})")
                    },
                    DocumentReferenceType.ProductionOrder, order.Id, order.DocumentNumber,
                    userId, ct);
            }

            // The order records the date, materials JSON, cost and journal id; the second save
            // writes this status change.
            order.MarkIssued(request.Date, JsonSerializer.Serialize(materials), totalCost, issueJournal, userId);
            await _db.SaveChangesAsync(userId, ct);
        }
        catch (Exception ex) when (ex is DomainException or System.InvalidOperationException)
        {
            return Result.Failure<ProductionOrderDto>(ex.Message);
        }

        return Result.Success(await ManufacturingStore.ToDtoAsync(_db, order, ct));
    }
}

/// <summary>
/// The thing the operator tells the system about a finished batch — goods in,
/// materials out, costs booked.
/// </summary>
public sealed record CompleteProductionCommand(
    System.Guid OrderId,
    System.DateTime Date,
    decimal ProducedQuantity,
    decimal? LabourCost = null,
    decimal? OverheadCost = null) : IRequest<Result<ProductionOrderDto>>, IPostsToBooks
{
    /// <inheritdoc />
    public System.DateTime? PostingDate => Date;
}

/// <inheritdoc />
public sealed class CompleteProductionCommandHandler : IRequestHandler<CompleteProductionCommand, Result<ProductionOrderDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    /// <inheritdoc />
    public CompleteProductionCommandHandler(
        IApplicationDbContext db,
        IInventoryService inventory,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<Result<ProductionOrderDto>> Handle(
        CompleteProductionCommand request, System.Threading.CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, nameof(CompanyAccessGroups.CanAdjustStock), "finish production");
        if (denied is not null) return Result.Failure<ProductionOrderDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ProductionOrderDto>();

        // A null cost compares false with zero, so omitted labour or overhead passes this check.
        if (request.ProducedQuantity < 0m || request.LabourCost < 0m || request.OverheadCost < 0m)
            return Result.Failure<ProductionOrderDto>("Quantities and costs can't be below zero.");

        var order = await _db.ProductionOrders
            .FirstOrDefaultAsync(o => o.Id == request.OrderId && o.CompanyId == companyId && !o.IsDeleted, ct);
        if (order is null) return Result.Failure<ProductionOrderDto>("Production order not found.");
        // Draft, Planned and InProgress orders continue; the message uses the lowercased status,
        // for example "This order is cancelled."
        if (order.Status is ProductionStatus.Completed or ProductionStatus.Cancelled)
            return Result.Failure<ProductionOrderDto>($"This order is {order.Status.ToString().ToLowerInvariant()}.");

        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        var overheads = options.Features.MfgOverheads;

        // Overheads switched off — nothing was absorbed, so nothing is booked.
        var labour = overheads ? Math.Round(request.LabourCost ?? order.LabourCost, 2) : 0m;
        // A request value overrides the order's stored one and is rounded to two places with the
        // default to-even rule, so 12.345 becomes 12.34.
        var overhead = overheads ? Math.Round(request.OverheadCost ?? order.OverheadCost, 2) : 0m;
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        try
        {
            // An order in progress is treated as having materials already in WIP, so its stored
            // cost and JSON are used and WIP is credited; otherwise materials are issued now and
            // "1104001" is credited.
            var viaWip = order.Status == ProductionStatus.InProgress;

            // Materials were never issued — take them now and cost what was actually taken.
            var materialsCost = order.MaterialsCost;
            var materialsJson = order.MaterialsJson;
            if (!viaWip)
            {
                var (materials, drawn) = await ProductionIssue.IssueAsync(_inventory, companyId, order, request.Date, userId, ct);
                materialsCost = drawn;
                materialsJson = JsonSerializer.Serialize(materials);
            }

            var finished = materialsCost + labour + overhead;
            var made = request.ProducedQuantity;
            // When nothing is made, the whole materials cost becomes wastage; otherwise wastage is
            // zero.
            var wastage = made == 0m ? materialsCost : 0m;

            // ── Goods received ─────────────────────────────────────────────────────
            if (made > 0m)
            {
                // Unit cost spreads the full cost over the quantity, rounded to four places:
                // materials 100, labour 20 and overhead 10 over 3 units gives 43.3333.
                var cost = Math.Round(finished / made, 4);
                await _inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                    order.ProductId, order.WarehouseId, StockTransactionType.Production,
                    made, cost, DocumentReferenceType.ProductionOrder, order.Id, order.DocumentNumber,
                    Notes: $"Made on {order.DocumentNumber}", Date: request.Date), userId, ct);
            }

            // ── Books ──────────────────────────────────────────────────────────────
            await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);
            var what = $"Production finished — {order.DocumentNumber}: {made:0.##} {order.ProductName}";
            // The credit side for materials: the WIP account when materials were issued earlier,
            // otherwise account "1104001" directly.
            var source = viaWip
                ? await ManufacturingAccounts.WipAsync(_db, companyId, _device.DeviceId, userId, ct)
                : "1104001";

            // With 3 units made from the figures above, the lines are debit "1104001" 130, credit
            // source 100, credit labour 20 and credit overhead 10. With nothing made and materials
            // of 100, the lines are debit wastage 100 and credit source 100, with no labour or
            // overhead lines.
            var postings = new List<JournalLineRequest>();
            if (made > 0m)
            {
                if (finished > 0m)
                    postings.Add(new JournalLineRequest("1104001", finished, 0m, $"Goods made — {what}"));
            }
            else if (wastage > 0m)
            {
                // The wastage expense account is fetched by name through EnsureAsync, passing
                // "5101" and "5100" as codes; labour and overhead use the same call with their own
                // names.
                postings.Add(new JournalLineRequest(
                    await ManufacturingAccounts.EnsureAsync(_db, companyId, "Production Wastage",
                        new[] { "5101", "5100" }, AccountType.Expense, _device.DeviceId, userId, ct),
                    wastage, 0m, $"Nothing made, materials lost — {what}"));
            }

            if (materialsCost > 0m)
                postings.Add(new JournalLineRequest(source, 0m, materialsCost, $"Materials — {what}"));

            // Labour and overhead are credited only when something was made, matching the goods
            // line that absorbs them.
            if (made > 0m && labour > 0m)
                postings.Add(new JournalLineRequest(
                    await ManufacturingAccounts.EnsureAsync(_db, companyId, "Production Labour Absorbed",
                        new[] { "5101", "5100" }, AccountType.Expense, _device.DeviceId, userId, ct),
                    0m, labour, $"Labour — {what}"));

            if (made > 0m && overhead > 0m)
                postings.Add(new JournalLineRequest(
                    await ManufacturingAccounts.EnsureAsync(_db, companyId, "Production Overheads Absorbed",
                        new[] { "5101", "5100" }, AccountType.Expense, _device.DeviceId, userId, ct),
                    0m, overhead, $"Overheads — {what}"));

            // Saves any account changes made above before the journal is posted.
            await _db.SaveChangesAsync(userId, ct);

            Guid? completeJournal = null;
            // No lines, such as when nothing is made and materials cost zero, means no journal and
            // a null journal id on the order.
            if (postings.Count > 0)
                completeJournal = await _accounting.PostJournalEntryAsync(companyId, request.Date.Date,
                    JournalEntryType.StockAdjustment, what, postings,
                    DocumentReferenceType.ProductionOrder, order.Id, order.DocumentNumber,
                    userId, ct);

            // An order issued directly records its materials now too — same figures, no separate issue journal.
            if (!viaWip)
                order.MarkIssued(request.Date, materialsJson, materialsCost, null, userId);

            // Labour and overhead are stored as zero when nothing was made, keeping the order in
            // line with the journal.
            order.MarkCompleted(request.Date, made, made > 0m ? labour : 0m,
                made > 0m ? overhead : 0m, wastage, completeJournal, userId);
            await _db.SaveChangesAsync(userId, ct);
        }
        catch (Exception ex) when (ex is DomainException or System.InvalidOperationException)
        {
            return Result.Failure<ProductionOrderDto>(ex.Message);
        }

        return Result.Success(await ManufacturingStore.ToDtoAsync(_db, order, ct));
    }
}

/// <summary>Signal that asks for a production order to be cancelled — goes through approval.</summary>
public sealed record CancelProductionCommand(System.Guid OrderId, System.DateTime Date)
    : IRequest<Result>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The ticket is visible only through INeedsApproval and names the "production" area, a Delete
    /// action, a zero amount, the date and the order id. Lookup reads the order's document number
    /// for the approval, and gives a null number when no order matches.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        "production", ApprovalAction.Delete, 0m, "", Date, OrderId)
    {
        Lookup = async (db, ct) =>
        {
            var doc = await db.ProductionOrders.Where(o => o.Id == OrderId).Select(o => o.DocumentNumber).FirstOrDefaultAsync(ct);
            return new ApprovalFacts(null, doc);
        }
    };

    /// <inheritdoc />
    public System.DateTime? PostingDate => Date;
}
