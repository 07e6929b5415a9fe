/*
 * Maps each fixed-asset register group to its chart-of-accounts codes: a cost account under 1201,
 * an accumulated-depreciation account under 1202 sharing the same three-digit suffix, and an
 * expense account for depreciation chosen from company options. The reverse checks test a code
 * against every defined group's derived code. Enum values not named in the switches fall back to
 * the machinery suffix and name.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

public static class FixedAssetGroups
{
    // 1201 is a grouping account; the postable children (1201001..) are one per register group.
    private static string Suffix(FixedAssetGroup group) => group switch
    {
        FixedAssetGroup.LandAndBuildings => "001",
        FixedAssetGroup.MachineryAndEquipment => "002",
        FixedAssetGroup.FurnitureAndFixtures => "003",
        FixedAssetGroup.Vehicles => "004",
        FixedAssetGroup.ComputersAndIt => "005",
        _ => "002"
    };

    /// <summary>
    /// Vehicles, for example, yields 1201004, and its accumulated account yields 1202004.
    /// </summary>
    public static string AccountCode(FixedAssetGroup group) => $"1201{Suffix(group)}";

    public static string AccumulatedAccountCode(FixedAssetGroup group) => $"1202{Suffix(group)}";

    public static string DepreciationAccountCode(FixedAssetGroup group, CompanyOptions options)
    {
        // Depreciation lands on the register group's own expense line when that line is turned on in
        // statement settings; otherwise it goes to the general depreciation account.
        if (options.Features.DepreciationAccounts
            && options.Statements.DepreciationAccounts.FirstOrDefault(d => d.Group == group) is { AccountCode.Length: > 0 } line)
        {
            // Only the first statement line for the group counts; a line with an empty code falls
            // through to the general account.
            return line.AccountCode;
        }

        return "6103001";
    }

    /// <summary>
    /// Because unnamed values reuse suffix 002, only 1201001 through 1201005 can match.
    /// </summary>
    public static bool IsClassAccount(string code) =>
        Enum.GetValues<FixedAssetGroup>().Any(g => AccountCode(g) == code);

    public static bool IsAccumulatedAccount(string code) =>
        Enum.GetValues<FixedAssetGroup>().Any(g => AccumulatedAccountCode(g) == code);

    public static string Name(FixedAssetGroup group) => group switch
    {
        FixedAssetGroup.LandAndBuildings => "Land and Buildings",
        FixedAssetGroup.MachineryAndEquipment => "Machinery and Equipment",
        FixedAssetGroup.FurnitureAndFixtures => "Furniture and Fixtures",
        FixedAssetGroup.Vehicles => "Vehicles",
        FixedAssetGroup.ComputersAndIt => "Computers and IT Equipment",
        _ => "Machinery and Equipment"
    };
}
