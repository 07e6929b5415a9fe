namespace Lornelor.Application.Features.Company;

public sealed partial record FeatureOptions
{
    /// <summary>The subject a sales bill's email starts with: 'Invoice ' and the bill's number.</summary>
    public const string DefaultInvoiceEmailSubject = "Invoice {no}";

    /// <summary>
    /// Taxes are off now but were on before <see cref="TaxesChangedOn"/> (the one flip recorded),
    /// so bills from that time still carry tax.
    /// </summary>
    private bool HadTaxesEarlier => !Taxes && TaxesChangedOn is not null;

    /// <summary>
    /// A new company's bill charges: none. Each charge names the account it is booked to, so the
    /// company adds its own in Company Settings › Sales.
    /// </summary>
    public static List<BillChargeDefinition> DefaultBillCharges() => new();

    /// <summary>A new company's names for the bill's field columns: none, so each shows as 'Field n'.</summary>
    public static List<string> DefaultInvoiceFieldNames() => new();
}
