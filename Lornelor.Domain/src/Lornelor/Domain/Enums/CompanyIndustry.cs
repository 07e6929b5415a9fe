namespace Lornelor.Domain.Enums;

/// <summary>
/// The line of business a company picks, which sets its starting defaults.
/// </summary>
public enum CompanyIndustry
{
    None,
    PosRetail,
    FmcgTrading,
    Wholesale,
    Pharmacy,
    Services,
    Other,
    ServiceBased = Services
}
