namespace Lornelor.Domain.Enums;

/// <summary>
/// The kind of a chart-of-accounts head. The five classes take the numbers their account codes
/// start with; the contra types answer to their class, and the other names are the same class under
/// the names the reports use.
/// </summary>
/// <remarks>The other names are declared in this order so that ToString and the JSON name give each
/// value its own name.</remarks>
public enum AccountType
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Income = 4,
    Expense = 5,
    ContraAsset = 6,
    ContraLiability = 7,
    ContraIncome = 8,
    Capital = Equity,
    Revenue = Income,
    ContraCost = ContraExpense,
    ContraExpense = 9,
    CostOfGoodsSold = 10,
    OtherIncome = 11,
    OtherExpense = 12,
    ContraRevenue = ContraIncome,
    DirectExpense = 13,
    OperatingExpense = 14,
    OtherCost = 15,
    FixedAsset = 16,
    BankOrCash = 17,
    CostOfSales = CostOfGoodsSold,
    Cost = CostOfGoodsSold,
    Heading = 18
}
