namespace Lornelor.Domain.Entities;

/// <summary>The categories <see cref="AppSetting"/> rows are filed under.</summary>
public static class SettingsCategories
{
    public const string WithholdingTax = "WithholdingTax";
}
