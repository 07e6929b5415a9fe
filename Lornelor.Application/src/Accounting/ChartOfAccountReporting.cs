using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>How the reports place an account in the chart: by its code and its family.</summary>
public static class ChartOfAccountReporting
{
    extension(ChartOfAccount account)
    {
        /// <summary>
        /// Whether the account sits under the given code: chart codes carry their parent's code
        /// in front, so 1104001 is under 11 and under 1104.
        /// </summary>
        public bool InSubtree(string code) =>
            !string.IsNullOrEmpty(code) && account.Code.StartsWith(code, StringComparison.Ordinal);

        /// <summary>
        /// The cash flow statement's section: capital, long-term financing and running finance
        /// are financing; fixed assets and other non-current assets are investing; the rest,
        /// trading accounts and working capital, is operating.
        /// </summary>
        public string CashFlowSection => ChartRules.ClassOf(account.AccountType) switch
        {
            AccountType.Equity => "Financing",
            AccountType.Liability when account.InSubtree("22") || account.InSubtree("2104") => "Financing",
            AccountType.Asset when account.InSubtree("12") => "Investing",
            _ => "Operating",
        };
    }
}
