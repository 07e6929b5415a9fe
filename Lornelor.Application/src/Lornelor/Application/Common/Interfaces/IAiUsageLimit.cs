namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// The per-company AI call budget.
/// </summary>
public interface IAiUsageLimit
{
    /// <summary>
    /// Uses one call from the company's budget. Returns <c>false</c> when the budget is used up.
    /// </summary>
    bool TryUse(Guid companyId);
}
