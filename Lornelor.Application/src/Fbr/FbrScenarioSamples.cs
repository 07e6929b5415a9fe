/*
 * Looks up a fixed sample line item for a scenario identifier, giving its HS code, description,
 * buyer registration flag, optional rate text, retail-price flag and value. The constants supply
 * buyer identity fields and the default value the record falls back to.
 */
using System;

namespace Lornelor.Application.Features.Fbr;

public static class FbrScenarioSamples
{
    /// <summary>
    /// Unset fields default to a registered buyer, no preferred rate, no retail price and a value
    /// of TestValue (100).
    /// </summary>
    public sealed record Sample(
        string HsCode,
        string Description,
        bool RegisteredBuyer = true,
        string? PreferredRate = null,
        bool RetailPrice = false,
        decimal Value = TestValue);

    /// <summary>
    /// Buyer identity constants; nothing in this class reads them, so callers pair them with the
    /// RegisteredBuyer flag.
    /// </summary>
    public const string RegisteredBuyerNtn = "2046004";
    public const string RegisteredBuyerName = "FERTILIZER MANUFAC IRS NEW";
    public const string UnregisteredBuyerCnic = "1000000000000";
    public const string UnregisteredBuyerName = "Walk-in customer";
    /// <summary>
    /// Also the record's default Value, so changing it shifts every scenario without an explicit
    /// Value.
    /// </summary>
    public const decimal TestValue = 100m;

    /// <summary>
    /// Ids are upper-cased invariantly, so "sn027" matches SN027 and yields an unregistered buyer,
    /// "18%", RetailPrice true and Value 100 through positional arguments. Any unmatched id,
    /// including an empty one, returns the generic test item instead of throwing, while a null id
    /// throws from ToUpperInvariant.
    /// </summary>
    public static Sample For(string scenarioId) => scenarioId.ToUpperInvariant() switch
    {
        "SN001" => new("1905.3100", "Sweet biscuits", PreferredRate: "18%"),
        "SN002" => new("1905.3100", "Sweet biscuits", false, "18%"),
        "SN003" => new("7214.1010", "Steel bars (melted and re-rolled)", Value: 250_000m),
        "SN004" => new("7204.1010", "Ship breaking scrap (iron and steel)", Value: 200_000m),
        "SN005" => new("0401.2000", "Milk", PreferredRate: "5%"),
        "SN006" => new("0401.2000", "Milk", PreferredRate: "Exempt"),
        "SN007" => new("1905.3100", "Biscuits, zero rated", PreferredRate: "0%"),
        "SN008" => new("2202.9900", "Soft drink (printed retail price)", PreferredRate: "18%", RetailPrice: true),
        "SN009" => new("5201.0090", "Raw cotton"),
        "SN010" => new("9812.0000", "Telecommunication services"),
        "SN011" => new("7214.1010", "Steel bars (toll manufacturing)"),
        "SN012" => new("2710.1210", "Petrol", PreferredRate: "18%"),
        "SN013" => new("2716.0000", "Electrical energy"),
        "SN014" => new("2711.2100", "Natural gas to CNG station"),
        "SN015" => new("8517.1310", "Mobile phone", PreferredRate: "18%"),
        "SN016" => new("5201.0090", "Processing / conversion of goods", PreferredRate: "18%"),
        "SN017" => new("2710.1942", "Petroleum top Naphtha"),
        "SN018" => new("9805.9200", "Business support services (FED in ST mode)", PreferredRate: "16%"),
        "SN019" => new("9805.9200", "Business support services", PreferredRate: "16%"),
        "SN020" => new("8703.8090", "Electric vehicle"),
        "SN021" => new("2523.2900", "Cement"),
        "SN022" => new("2829.1910", "Potassium chlorate"),
        "SN023" => new("2711.2100", "CNG"),
        "SN024" => new("8703.8090", "Goods listed in SRO 297(I)/2023"),
        "SN025" => new("3004.9030", "Drugs (Eighth Schedule, serial 81)", RetailPrice: true),
        "SN026" => new("1905.3100", "Sweet biscuits", false, "18%"),
        "SN027" => new("2202.9900", "Soft drink (printed retail price)", false, "18%", true),
        "SN028" => new("0401.2000", "Milk", false, "5%"),
        _ => new("1905.3100", "Test item")
    };
}
