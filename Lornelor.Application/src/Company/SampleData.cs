/*
 * Seeds a new company with fixed sample products, customers and suppliers, and reports whether
 * that can still be done. The state query reads the current tenant. It reports CanAdd when the
 * tenant has no live products, and HasSample when any live product, customer or supplier code
 * starts with the sample prefix. The add handler checks permission, the company's SampleData
 * feature flag and the same empty-products rule, then builds rows from the static tables. It saves
 * them in one call and writes one audit entry. Every generated code uses Prefix, which is how the
 * state query finds these rows again.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Application.Features.Setup;

namespace Lornelor.Application.Features.Company;

// Optional starter catalogs for a NEW store: one-click sample items,
// customers and suppliers with realistic Pakistani names/prices so a fresh
// company isn't empty. STRICTLY opt-in and isolated:
//   • every sample record's Code is prefixed "DEMO-" and its Name carries a
//     " (sample)" suffix, which makes them unmistakable;
//   • nothing is added implicitly at registration — only via these commands;
//   • add is refused once the company already has items (samples are
//     only for the initial setup).
// Prices are Pakistan-store typical, PKR.
public static class SampleData
{
    /// <summary>
    /// Database queries match this prefix with a plain StartsWith, while IsSample compares
    /// case-insensitively.
    /// </summary>
    public const string Prefix = "DEMO-";
    public const string Mark = " (sample)";

    /// <summary>
    /// A null code gives false, because null?.StartsWith yields null and null == true is false.
    /// </summary>
    public static bool IsSample(string? code) =>
        code?.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) == true;

    // Everyday Pakistani staples: name, barcode, cost, price.
    internal static readonly (string Name, string Barcode, decimal Cost, decimal Price)[] Goods =
    [
        ("Basmati Rice 5 kg", "8964000100011", 1650m, 1900m),
        ("Sugar 1 kg", "8964000100028", 135m, 150m),
        ("Cooking Oil 1 L", "8964000100035", 520m, 580m),
        ("Tea 450 g", "8964000100042", 1050m, 1180m),
        ("Milk Pack 1 L", "8964000100059", 255m, 280m),
        ("Flour 10 kg", "8964000100066", 1150m, 1300m),
        ("Washing Powder 1 kg", "8964000100073", 430m, 490m),
        ("Soap Bar", "8964000100080", 95m, 120m),
        ("Biscuits Family Pack", "8964000100097", 210m, 250m),
        ("Mineral Water 1.5 L", "8964000100103", 75m, 100m),
        ("Shampoo 400 ml", "8964000100110", 690m, 799m),
        ("Toothpaste 150 g", "8964000100127", 260m, 310m)
    ];

    // Service businesses get service items instead of goods.
    internal static readonly (string Name, decimal Price)[] Services =
    [
        ("Consultation (hour)", 3000m),
        ("Installation visit", 2500m),
        ("Monthly maintenance", 8000m),
        ("Repair work", 1500m)
    ];

    /// <summary>
    /// Each Due value is passed unchanged into Customer.Update for its sample customer.
    /// </summary>
    internal static readonly (string Name, string Phone, decimal Due)[] Customers =
    [
        ("Bilal General Store", "0300-1112233", 50000m),
        ("Ayesha Traders", "0321-4445566", 100000m),
        ("Hamza Mart", "0333-7778899", 25000m)
    ];

    /// <summary>
    /// Suppliers get codes in array order, so City Wholesale becomes DEMO-S01 and the next becomes
    /// DEMO-S02.
    /// </summary>
    internal static readonly (string Name, string Phone)[] Suppliers =
    [
        ("City Wholesale", "042-35550001"),
        ("Karachi Foods Distributor", "021-34440002")
    ];
}

// ---- state -----------------------------------------------------------------
public sealed record GetSampleDataStateQuery : IRequest<Result<SampleDataStateDto>>;

public sealed class GetSampleDataStateQueryHandler : IRequestHandler<GetSampleDataStateQuery, Result<SampleDataStateDto>>
{
    private readonly IApplicationDbContext _db;

    public GetSampleDataStateQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<SampleDataStateDto>> Handle(GetSampleDataStateQuery request, CancellationToken ct)
    {
        // Without a company in the tenant scope, the query returns TenantScope's failure result
        // and touches no table.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<SampleDataStateDto>();
        }

        // This mirrors the add handler's guard: only non-deleted products block adding, so
        // customers or suppliers alone, or soft-deleted products, still leave CanAdd true.
        var anyProduct = await _db.Products.AnyAsync(p => p.CompanyId == companyId && !p.IsDeleted, ct);
        // The || chain short-circuits, so the customer and supplier queries run only when no
        // sample product was found.
        var anySample = await _db.Products.AnyAsync(p => p.CompanyId == companyId && !p.IsDeleted
            && p.Code.StartsWith(SampleData.Prefix), ct)
                        || await _db.Customers.AnyAsync(c => c.CompanyId == companyId && !c.IsDeleted
                            && c.Code.StartsWith(SampleData.Prefix), ct)
                        || await _db.Suppliers.AnyAsync(s => s.CompanyId == companyId && !s.IsDeleted
                            && s.Code.StartsWith(SampleData.Prefix), ct);

        return Result.Success(new SampleDataStateDto(CanAdd: !anyProduct, HasSample: anySample));
    }
}

// ---- add -------------------------------------------------------------------
public sealed record AddSampleDataCommand : IRequest<Result<int>>, IAffectsDashboardStats;

public sealed class AddSampleDataCommandHandler : IRequestHandler<AddSampleDataCommand, Result<int>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly IDeviceService _device;
    private readonly IAuditService _audit;

    public AddSampleDataCommandHandler(IApplicationDbContext db, ICurrentUserService me, IDeviceService device,
        IAuditService audit)
    {
        _db = db; _me = me; _device = device; _audit = audit;
    }

    public async Task<Result<int>> Handle(AddSampleDataCommand request, CancellationToken ct)
    {
        // Permission is checked before any database read, so a denied user causes no queries.
        var denied = PermissionGuard.Deny(_me, "CanManageCompany", "add sample data");
        if (denied is not null)
        {
            return Result.Failure<int>(denied);
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_db, ct);
        if (company is null)
        {
            return Result.Failure<int>("No active company for this account. Please sign in again.");
        }

        var companyId = company.Id;
        // The feature switch comes from the company's settings JSON, so a company can turn seeding
        // off even when it has no products.
        if (!CompanyOptions.Parse(company.SettingsJson).Features.SampleData)
        {
            return Result.Failure<int>("Sample data is switched off (Company Settings › General).");
        }

        // The empty check is repeated here because the state query's answer may be stale. A second
        // add after a successful one fails at this point because the sample products now exist.
        var hasMasters = await _db.Products.AnyAsync(p => p.CompanyId == companyId && !p.IsDeleted, ct);
        if (hasMasters)
        {
            return Result.Failure<int>("Sample data is only for a new shop: this one already has items.");
        }

        // Falls back to the username when there is no user id; the same value is passed as the
        // modifier on every entity and to SaveChangesAsync.
        var userId = _me.UserId?.ToString() ?? _me.Username;
        var device = _device.DeviceId;
        var added = 0;

        // Service-based companies get the 4 service items and others the 12 goods. With 3
        // customers and 2 suppliers added either way, the result is 9 or 17 records.
        if (company.Industry == CompanyIndustry.ServiceBased)
        {
            // The 000 format pads the counter, so the third item gets DEMO-003.
            var i = 1;
            foreach (var (name, price) in SampleData.Services)
            {
                var p = new Domain.Entities.Product(companyId, $"{SampleData.Prefix}{i++:000}",
                    name + SampleData.Mark, device, userId);
                // Service items get zero cost, the table price and no barcode.
                p.UpdateDetails(null, null, null, null, null, null, null, 0m, price, null, null, null, userId);
                p.SetItemDetails(isService: true, secondUnit: null, secondUnitFactor: 1m, modifiedBy: userId);
                _db.Products.Add(p);
                added++;
            }
        }
        else
        {
            var i = 1;
            foreach (var (name, barcode, cost, price) in SampleData.Goods)
            {
                var p = new Domain.Entities.Product(companyId, $"{SampleData.Prefix}{i++:000}",
                    name + SampleData.Mark, device, userId);
                // Goods take their barcode, cost and price from the table.
                p.UpdateDetails(null, barcode, null, null, null, null, null, cost, price, null, null, null, userId);
                _db.Products.Add(p);
                added++;
            }
        }

        var c = 1;
        foreach (var (name, phone, due) in SampleData.Customers)
        {
            // The C and S letters keep customer and supplier codes (DEMO-C01, DEMO-S01) apart from
            // product codes (DEMO-001) while sharing the prefix.
            var cust = new Domain.Entities.Customer(companyId, $"{SampleData.Prefix}C{c++:00}",
                name + SampleData.Mark, device, userId);
            cust.Update(null, null, phone, null, null, null, null, null, due, null, userId);
            _db.Customers.Add(cust);
            added++;
        }

        var s = 1;
        foreach (var (name, phone) in SampleData.Suppliers)
        {
            var sup = new Domain.Entities.Supplier(companyId, $"{SampleData.Prefix}S{s++:00}",
                name + SampleData.Mark, device, userId);
            sup.Update(null, null, phone, null, null, null, null, userId);
            _db.Suppliers.Add(sup);
            added++;
        }

        // All rows are saved in one call. If it throws, the audit entry below is never written.
        await _db.SaveChangesAsync(userId, ct);
        await _audit.LogAsync("Company", "SampleData", companyId, AuditAction.Created,
            $"Sample data added: {added} records", null, null, ct);

        // The count covers products, customers and suppliers together.
        return Result.Success(added);
    }
}

// ---- remove ----------------------------------------------------------------
public sealed record RemoveSampleDataResult(int Removed, IReadOnlyList<string> Kept);

/// <summary>
/// Like the add command, it carries the IAffectsDashboardStats marker and returns a result with a
/// removed count and a list of kept strings.
/// </summary>
public sealed record RemoveSampleDataCommand : IRequest<Result<RemoveSampleDataResult>>, IAffectsDashboardStats;
