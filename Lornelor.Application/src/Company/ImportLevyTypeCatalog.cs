using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// The statutory levies on a Pakistani goods declaration (GD), as a company starts with them.
/// Duties that stay in the goods' cost are <see cref="ImportLevyTreatment.Stock"/>; sales tax paid
/// at import is claimed back as input tax; income tax u/s 148 is withheld and claimed against the
/// year's tax. Duty rates depend on the HS code, so they are left blank; the company edits the list
/// in its import options.
/// </summary>
public static class ImportLevyTypeCatalog
{
    public static IReadOnlyList<ImportLevyType> StandardLevies { get; } =
    [
        new() { Code = "CD",  Name = "Customs Duty",                Treatment = ImportLevyTreatment.Stock },
        new() { Code = "ACD", Name = "Additional Customs Duty",     Treatment = ImportLevyTreatment.Stock },
        new() { Code = "RD",  Name = "Regulatory Duty",             Treatment = ImportLevyTreatment.Stock },
        new() { Code = "FED", Name = "Federal Excise Duty",         Treatment = ImportLevyTreatment.Stock },
        new() { Code = "ST",  Name = "Sales Tax",                   Treatment = ImportLevyTreatment.PaidAtImport,
                CommercialRate = 18m, ManufacturerRate = 18m },
        new() { Code = "AST", Name = "Additional Sales Tax",        Treatment = ImportLevyTreatment.PaidAtImport,
                CommercialRate = 3m, ManufacturerRate = 0m },
        new() { Code = "IT",  Name = "Income Tax (u/s 148)",        Treatment = ImportLevyTreatment.Withheld,
                CommercialRate = 5.5m, ManufacturerRate = 1m },
    ];
}
