using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Decides whether a fixed asset can still be removed. Once it's been disposed,
/// charged depreciation, or had a paid service booked, it has history and must
/// be disposed of instead — removing it would unwind that history.
/// </summary>
internal static class FixedAssetEditing
{
    /// <summary>
    /// Equal amounts mean no depreciation since opening: opening 1,200 with accumulated 1,200
    /// allows removal, 1,300 blocks it.
    /// </summary>
    public static bool CanDelete(FixedAsset asset, bool hasBookedService) =>
        !asset.IsDisposed && !hasBookedService
        && asset.AccumulatedDepreciation == asset.OpeningDepreciation;
}
