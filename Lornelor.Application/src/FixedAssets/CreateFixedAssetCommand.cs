using FluentValidation;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Capitalises a big-ticket purchase and, through a balanced journal, puts the
/// value into the fixed assets (PPE) register and onto the balance sheet.
/// Depreciation to date on a brand-new purchase is zero, so no accumulated
/// depreciation is recorded here.
///
/// Cost can be paid now, set against a supplier's account (bought on credit,
/// via <see cref="Supplier.AdjustBalance"/>), or taken against opening-balance
/// equity for an asset owned before onboarding.
///
/// A fixed asset needs approval whatever it costs (<see cref="INeedsApproval"/>):
/// it's capitalised on the balance sheet and written off over its life, so it is
/// worth a second pair of eyes first.
/// </summary>
public record CreateFixedAssetCommand(
    string Name,
    DateTime AcquisitionDate,
    decimal Cost,
    int UsefulLifeYears,
    FixedAssetGroup Group = FixedAssetGroup.PropertyPlantAndEquipment,
    string? FundingAccountCode = null,
    string? Location = null,
    string? Department = null,
    string? Custodian = null,
    Guid? SupplierId = null,
    DepreciationMethod Method = DepreciationMethod.StraightLine,
    decimal RatePercent = 0m,
    decimal ResidualValue = 0m,
    decimal OpeningDepreciation = 0m,
    DateTime? OpeningDepreciationThrough = null)
    : IRequest<Result<Guid>>, IPostsToBooks, IAffectsDashboardStats, INeedsApproval
{
    // Positional record: each property is initialised from its constructor
    // parameter, and the generated equality compares their VALUES, not
    // object identity.
    public string Name { get; init; } = Name;

    /// <summary>Date on the asset's documents (and the default posting date).</summary>
    public DateTime AcquisitionDate { get; init; } = AcquisitionDate;

    /// <summary>The amount paid; this is what gets capitalised.</summary>
    public decimal Cost { get; init; } = Cost;

    /// <summary>Full years of useful life; 0 for an item with no ageing schedule (e.g. land).</summary>
    public int UsefulLifeYears { get; init; } = UsefulLifeYears;

    /// <summary>
    /// Which bucket the purchase capitalises into. Defaults to property, plant
    /// and equipment.
    /// </summary>
    public FixedAssetGroup Group { get; init; } = Group;

    /// <summary>
    /// Bank/cash account the purchase was paid from, e.g. "1000001". Null means
    /// straight to the opening-balance equity contra account "3101005" (the
    /// asset was owned before LORNELOR); a value means credit that account (paid
    /// now).
    /// </summary>
    public string? FundingAccountCode { get; init; } = FundingAccountCode;

    /// <summary>
    /// Where the asset physically is. Optional — left empty when untracked.
    /// </summary>
    public string? Location { get; init; } = Location;

    /// <summary>
    /// Department the asset is registered under. Optional.
    /// </summary>
    public string? Department { get; init; } = Department;

    /// <summary>
    /// Who holds the asset. Optional — useful for laptops, tools and vehicles.
    /// </summary>
    public string? Custodian { get; init; } = Custodian;

    /// <summary>
    /// Set to buy the asset on credit from this supplier rather than paying
    /// now: the supplier is credited (and their account balance increased) for
    /// the same amount the asset is debited.
    /// </summary>
    public Guid? SupplierId { get; init; } = SupplierId;

    /// <summary>
    /// How the asset loses value every month — straight line (the default) or
    /// a fixed percentage of the carrying amount in reducing balance. Straight
    /// line needs <see cref="UsefulLifeYears"/>; reducing balance a rate.
    /// </summary>
    public DepreciationMethod Method { get; init; } = Method;

    /// <summary>
    /// The yearly depreciation rate, e.g. 15 for machinery and vehicles, 30
    /// for computers. Reducing balance only.
    /// </summary>
    public decimal RatePercent { get; init; } = RatePercent;

    /// <summary>
    /// What the asset will still be worth when it's done — depreciation stops
    /// where the carrying amount reaches this. 0 by default.
    /// </summary>
    public decimal ResidualValue { get; init; } = ResidualValue;

    /// <summary>
    /// For an asset owned BEFORE it was onboarded into LORNELOR (funded from the
    /// opening-balance equity account, no supplier): depreciation already
    /// written off in earlier periods. It is credited to the asset group's
    /// accumulated-depreciation account from day one, so the balance sheet
    /// shows net book value, and opening equity is credited only with the cost
    /// less this amount. 0 for a brand-new purchase, which posts no
    /// depreciation at all.
    /// </summary>
    public decimal OpeningDepreciation { get; init; } = OpeningDepreciation;

    /// <summary>
    /// The month through which <see cref="OpeningDepreciation"/> has already been
    /// charged, so the next automatic period continues AFTER it. Null defaults
    /// to last month. A month earlier than the one before the asset's
    /// acquisition month is moved up to that month.
    /// </summary>
    public DateTime? OpeningDepreciationThrough { get; init; } = OpeningDepreciationThrough;

    /// <inheritdoc />
    ApprovalTicket INeedsApproval.Approval => new(
        "fixed-asset", ApprovalAction.Create, Cost, Name,
        AcquisitionDate, null, null, null, SupplierId);

    /// <summary>
    /// The reporting period: the acquisition date.
    /// </summary>
    public DateTime? PostingDate => AcquisitionDate;
}

/// <summary>
/// Validates the request, builds the asset with its code and depreciation settings, then posts a
/// balanced purchase journal and saves everything together.
/// </summary>
public sealed class CreateFixedAssetCommandHandler : IRequestHandler<CreateFixedAssetCommand, Result<Guid>>
{
    // The default funding account when none is chosen: what an asset owned
    // before LORNELOR was capitalised against (an equity account — nothing is
    // owed to anyone inside the system).
    private const string OpeningBalanceEquity = "3101005";

    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateFixedAssetCommandHandler(
        IApplicationDbContext context,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _accounting = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    /// <summary>
    /// Each check returns a failure result instead of throwing. Permission and company are checked
    /// first, then input, and only then is anything built or counted.
    /// </summary>
    public async Task<Result<Guid>> Handle(CreateFixedAssetCommand request, CancellationToken cancellationToken)
    {
        // A fixed asset is a balance-sheet item: capitalising it, posting its
        // journal and recording it against a supplier is an accounting change.
        var denial = PermissionGuard.Deny(_currentUser, "CanManageCompany", "manage fixed assets");
        // Access is denied before any company data is read.
        if (denial is not null)
            return Result.Failure<Guid>(denial);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);

        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // A fixed asset needs a name, a positive cost and a non-negative
        // useful life.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Result.Failure<Guid>("Enter an asset name.");
        // Zero cost is rejected as well as negative cost, because the residual value check below
        // needs a cost above zero.
        if (request.Cost <= 0m)
            return Result.Failure<Guid>("Enter a cost greater than zero.");
        // A useful life of zero is allowed, for an item with no ageing schedule.
        if (request.UsefulLifeYears < 0)
            return Result.Failure<Guid>("Useful life cannot be negative.");

        // Straight line ages over the useful life (validated above); reducing
        // balance doesn't need one but a sensible rate is needed instead.
        if (request.Method == DepreciationMethod.ReducingBalance
            && (request.RatePercent <= 0m || request.RatePercent > 100m))
            return Result.Failure<Guid>("Enter the yearly depreciation rate (%), e.g. 15 for machinery and vehicles, 30 for computers.");

        // The scrap value can't be more than the thing is worth to buy (0 to cost).
        if (request.ResidualValue < 0m || request.ResidualValue >= request.Cost)
            return Result.Failure<Guid>("The residual (scrap) value must be less than the cost.");

        // Depreciation to date must lie between zero and the depreciable amount.
        if (request.OpeningDepreciation < 0m || request.OpeningDepreciation > request.Cost - request.ResidualValue)
            return Result.Failure<Guid>("Depreciation to date can't be below zero or more than the cost less residual value.");

        // When the user has no id, the username is used for the audit fields.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        var asset = new FixedAsset(company.Id, request.Name, request.AcquisitionDate, request.Cost,
            request.UsefulLifeYears, _deviceService.DeviceId, userId, request.Group);
        // Location, department and custodian may all be null.
        asset.SetClassification(request.Location, request.Department, request.Custodian, userId);

        // The depreciation method, rate and residual value, set after the
        // validation above. The rate only applies to reducing balance.
        asset.SetDetails(request.Name, request.UsefulLifeYears, request.Method,
            request.Method == DepreciationMethod.ReducingBalance ? request.RatePercent : 0m,
            request.ResidualValue, userId);

        // IgnoreQueryFilters counts every row of this company, including rows a global filter
        // would hide. With 12 existing rows the code is FA-0013. The "0000" format pads to four
        // digits but does not cut longer numbers, so row 10,000 gets FA-10000.
        var assetCount = await _context.FixedAssets.IgnoreQueryFilters().CountAsync(a => a.CompanyId == company.Id, cancellationToken);
        // Seed the code locally so the asset shows its "Code" straight away.
        asset.SetCode($"FA-{assetCount + 1:0000}");

        // Capitalising to this asset group's account needs the company's
        // chart of accounts to exist before it can be debited.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        // The group picks the account the asset is debited to; the source is
        // either a supplier (bought on credit) or cash/bank/opening equity.
        var assetAccount = FixedAssetGroups.AccountCode(request.Group);
        // The equity default is substituted only when neither a supplier nor a funding account is
        // given. With a supplier, the funding account is passed through as sent, possibly null.
        var (side, fundingError) = await FixedAssetFunding.ResolveAsync(_context, company.Id,
            request.SupplierId is null && string.IsNullOrWhiteSpace(request.FundingAccountCode)
                ? OpeningBalanceEquity
                : request.FundingAccountCode,
            request.SupplierId, assetAccount, cancellationToken);
        // When no side is resolved, the shown code relies on an error message coming back with it.
        if (side is null)
            return Result.Failure<Guid>(fundingError!);

        // The opening-equity case holds only when there is no supplier and the resolved account is
        // the equity code. That covers both the default chosen above and an explicit "3101005"
        // sent as the funding account.
        var ownedBeforeLornelorRegister = side.Supplier is null && side.AccountCode == OpeningBalanceEquity;
        // Depreciation to date is refused for a cash or credit purchase. The journal below would
        // credit the source with only cost less depreciation, while a supplier's balance is always
        // raised by the full cost.
        if (request.OpeningDepreciation > 0m && !ownedBeforeLornelorRegister)
            return Result.Failure<Guid>("Depreciation to date is for an asset owned before LORNELOR: set it against owner's capital / opening balance.");
        // This branch also runs when only a through month is sent with zero depreciation, so that
        // month is still recorded on the asset.
        if (ownedBeforeLornelorRegister && (request.OpeningDepreciation > 0m || request.OpeningDepreciationThrough is not null))
        {
            // DateTime.Today follows the server's local clock. On any day in March this gives the
            // first of February.
            var firstOfLastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            // A given through date keeps its own day. Only the lower bound is snapped to a first
            // of month. For an asset acquired in June, anything before 1 May becomes 1 May, so the
            // first automatic period is June.
            var through = request.OpeningDepreciationThrough ?? firstOfLastMonth;
            // The through month may not lie before the month preceding the
            // asset's acquisition month.
            if (through < new DateTime(asset.AcquisitionDate.Year, asset.AcquisitionDate.Month, 1).AddMonths(-1))
                through = new DateTime(asset.AcquisitionDate.Year, asset.AcquisitionDate.Month, 1).AddMonths(-1);
            asset.SetOpeningDepreciation(request.OpeningDepreciation, through);
        }

        // The asset is only tracked here. Nothing is written until SaveChangesAsync.
        _context.FixedAssets.Add(asset);

        // Cost owed to the supplier: the supplier is credited for the same
        // amount the asset is debited, and their account balance goes up.
        var supplier = side.Supplier;
        if (supplier is not null)
        {
            asset.BoughtOnCreditFrom(supplier.Id);
            // The supplier is raised by the full cost, matching the full-cost credit line. A
            // supplier never reaches here with depreciation to date, because that case is rejected
            // above.
            supplier.AdjustBalance(request.Cost, userId);
        }

        // The journal description names the supplier only for a credit purchase.
        var description = side.Supplier is null
            ? $"Fixed asset — {asset.Name}"
            : $"Fixed asset — {asset.Name}, on credit from {side.Label}";

        // One journal per asset: debit its own account for the cost, and credit
        // the source — the supplier (a bill, paid later) or the cash/bank account
        // or owner's capital (an immediate payment).
        try
        {
            // One journal per asset: debit its own account for the cost, and
            // credit the source — the supplier (a bill, paid later) or cash,
            // OR (when OpeningDepreciation is given for an asset owned before
            // LORNELOR) the source credited for the cost LESS depreciation already
            // written off, that depreciation credited to this group's
            // accumulated-depreciation account (net book value: asset cost on
            // its own account, depreciation offsetting it underneath). A brand-
            // new purchase (no OpeningDepreciation) is a balanced two-line
            // debit/credit, no depreciation line at all.
            IReadOnlyList<JournalLineRequest> journalLines = request.OpeningDepreciation <= 0m
                ? new[]
                {
                    new JournalLineRequest(assetAccount, request.Cost, 0m, description),
                    new JournalLineRequest(side.AccountCode, 0m, request.Cost, description),
                }
                : new[]
                {
                    new JournalLineRequest(assetAccount, request.Cost, 0m, description),
                    new JournalLineRequest(side.AccountCode, 0m, request.Cost - request.OpeningDepreciation, description),
                    new JournalLineRequest(FixedAssetGroups.AccumulatedAccountCode(request.Group), 0m, request.OpeningDepreciation, $"{description} (depreciation to date)"),
                };

            // Worked example with cost 10,000 and depreciation to date 4,000: debit the asset
            // 10,000, credit opening equity 6,000 and credit accumulated depreciation 4,000.
            // Debits and credits both total 10,000.
            var entryId = await _accounting.PostJournalEntryAsync(company.Id,
                asset.AcquisitionDate, JournalEntryType.Purchase, description,
                journalLines,
                referenceType: DocumentReferenceType.Manual,
                referenceId: asset.Id, createdBy: userId, cancellationToken: cancellationToken);

            // Remember which journal belongs to this asset.
            asset.SetPurchaseJournalEntry(entryId);

            // A single save persists the new asset, the supplier balance change and the journal
            // link. It runs after SetPurchaseJournalEntry so the entry id is part of the same
            // save.
            await _context.SaveChangesAsync(userId, cancellationToken);
        }
        catch (Exception exception) when (
            exception is DomainException or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types become a failure result; any other exception
            // propagates. The entity calls made before the try block are not covered by it.
            return Result.Failure<Guid>("The asset was not saved: " + exception.Message);
        }

        return Result.Success(asset.Id);
    }
}
