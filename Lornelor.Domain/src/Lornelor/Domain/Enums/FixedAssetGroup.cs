namespace Lornelor.Domain.Enums;

/// <summary>
/// The group a fixed asset is kept under, which sets its accounts.
/// </summary>
public enum FixedAssetGroup
{
    LandAndBuildings,
    MachineryAndEquipment,
    FurnitureAndFixtures,
    Vehicles,
    ComputersAndIt,
    PropertyPlantAndEquipment
}
