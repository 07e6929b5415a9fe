using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Adds only the combinations this main item lacks and returns how many were added. A repeat
/// request with the same lists therefore succeeds with 0.
/// </summary>
public sealed class CreateItemVariantsCommandHandler
    : IRequestHandler<CreateItemVariantsCommand, Result<int>>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService user;
    private readonly IDeviceService device;

    public CreateItemVariantsCommandHandler(
        IApplicationDbContext db, ICurrentUserService user, IDeviceService device)
    {
        this.db = db;
        this.user = user;
        this.device = device;
    }

    /// <summary>One command → many items: the size list and the colour list are
    /// multiplied, the rate is the main item's, every row points at this one as its
    /// template (<see cref="Product.ParentProductId"/>).</summary>
    public async Task<Result<int>> Handle(CreateItemVariantsCommand request, CancellationToken ct)
    {
        // The main-item form's permission — size and colour are "add item" on wheels.
        if (PermissionGuard.Deny(user, nameof(Permissions.CanCreateProduct), "add items") is { } denied)
            return Result.Failure<int>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<int>();

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (!options.Features.ItemVariants)
            return Result.Failure<int>("Item variants are switched off in Company Settings › Stock.");

        var parent = await db.Products.FirstOrDefaultAsync(p =>
            p.Id == request.ParentId && p.CompanyId == companyId && !p.IsDeleted, ct);
        if (parent is null) return Result.Failure<int>("Item not found.");
        // Variants hang one level deep: a variant can never be the template of another.
        if (parent.ParentProductId is not null)
            return Result.Failure<int>($"{parent.Name} is itself a variant. Make variants from the main item.");

        // Tidy the lists — whitespace and blanks don't name a combination.
        var sizes = Distinct(request.Sizes);
        var colours = Distinct(request.Colours);
        if (sizes.Count == 0 && colours.Count == 0)
            return Result.Failure<int>("Enter at least one size or colour.");

        // An empty list stands in as a single null so the other list still yields rows. For
        // example, 3 sizes and no colours give 3 rows; 3 sizes and 2 colours give 6.
        var combinations =
            (from size in (IEnumerable<string?>)(sizes.Count > 0 ? sizes : [null])
             from colour in (IEnumerable<string?>)(colours.Count > 0 ? colours : [null])
             select (size, colour)).ToList();
        // The cap counts every combination asked for, including ones that already exist and will
        // be skipped.
        if (combinations.Count > MaxAtOnce)
            return Result.Failure<int>($"That makes {combinations.Count} items. Make up to {MaxAtOnce} at a time.");

        // What exists already — keyed on the combination itself, so asking twice never
        // doubles up.
        var existing = await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.ParentProductId == parent.Id && !p.IsDeleted)
            .Select(p => new { p.VariantSize, p.VariantColour })
            .ToListAsync(ct);

        // Codes already taken anywhere in the company.
        var taken = (await db.Products.AsNoTracking()
                .Where(p => p.CompanyId == companyId && !p.IsDeleted)
                .Select(p => p.Code)
                .ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var by = user.UserId?.ToString() ?? user.Username;
        var created = 0;
        foreach (var (size, colour) in combinations)
        {
            // Matching ignores case, and null equals null, so a size-only request finds an
            // existing size-only variant.
            if (existing.Any(e =>
                    string.Equals(e.VariantSize, size, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.VariantColour, colour, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Null parts are dropped so neither the name nor the code gets an empty piece.
            var words = new[] { size, colour }.Where(w => w is not null).ToList();
            var code = CodeFor(parent.Code, words, taken);
            // Claimed at once so a later combination in this same run can't be given the same
            // code.
            taken.Add(code);

            var product = new Product(companyId, code, $"{parent.Name} {string.Join(" ", words)}", device.DeviceId, user.Username);
            // A copy of the template — rate, tax, group — then the variant's own
            // combination stamped on it.
            product.UpdateDetails(
                code: code,
                barcode: null,
                name: null,
                description: parent.Description,
                categoryId: parent.CategoryId,
                brandId: parent.BrandId,
                unitId: parent.UnitId,
                costPrice: parent.CostPrice,
                salePrice: parent.SalePrice,
                minStock: parent.MinStock,
                reorderLevel: parent.ReorderLevel,
                isActive: true,
                modifiedBy: by);
            product.UpdateFbrDetails(parent.HsCode, parent.TaxRate, parent.UnitOfMeasure, parent.SaleType, by);
            product.UpdateSroDetails(parent.SroScheduleNo, parent.SroItemSerialNo, by);
            product.UpdateRetailPrice(parent.RetailPrice, by);
            product.UpdateImage(parent.ImagePath, by);
            product.SetItemDetails(parent.IsService, parent.SecondUnit, parent.SecondUnitFactor, by, parent.ItemGroup);
            product.SetMinSalePrice(parent.MinSalePrice, by);
            product.SetFed(parent.FedPerUnit, parent.FedDescription, by);
            product.SetTracking(parent.TracksBatches, parent.TracksSerials, by);
            product.SetExtras(null, null, parent.DefaultSupplierId, parent.SalesAccountCode, parent.PurchaseAccountCode, by);
            product.SetVariant(parent.Id, size, colour, by);
            if (MasterApprovals.MustWait(options.Features, user.CurrentRole))
                product.SetAwaitingApproval(true, by);

            db.Products.Add(product);
            created++;
        }

        // Nothing added means no save; the database is left untouched.
        if (created > 0)
            await db.SaveChangesAsync(by, ct);

        return Result.Success(created);
    }

    // "24-BLACK" plus whatever name was asked for; if the whole suffix is already taken,
    // the parent's own code is kept and a number added — a code is 40 characters and
    // unique, so never a hard fail.
    private static string CodeFor(string parentCode, IEnumerable<string> words,
        HashSet<string> taken)
    {
        // Each part keeps only letters and digits, upper-cased. For example, size "24" and colour
        // "jet black" give "-24-JETBLACK".
        var suffix = string.Concat(words.Select(w => "-" + new string(
            w.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant()));
        var code = Fit(parentCode, suffix);

        // Numbering starts at 2. If "TS1-24-BLACK" is taken, the next try is "TS1-24-BLACK-2".
        for (var i = 2; taken.Contains(code); i++)
            code = Fit(parentCode, $"{suffix}-{i}");

        return code;
    }

    // 40 characters — the suffix is what matters, so the parent code gives way first.
    private static string Fit(string parentCode, string suffix)
    {
        // An oversized suffix keeps its last 39 characters, so at least one character of the
        // parent code survives.
        if (suffix.Length >= CodeLength)
            suffix = suffix[^(CodeLength - 1)..];
        var room = CodeLength - suffix.Length;

        // For example, a 10-character parent code with a 35-character suffix leaves room for 5, so
        // "ABCDE" plus the suffix makes exactly 40.
        return (parentCode.Length > room ? parentCode[..room] : parentCode) + suffix;
    }

    // First occurrence wins, blanks gone — "Black, black, " is one variant, not three.
    internal static List<string> Distinct(IReadOnlyList<string> values) =>
        values.Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private const int MaxAtOnce = 100;
    private const int CodeLength = 40;
}
