namespace Lornelor.Application.Common;

/// <summary>
/// The company a request works in, as <see cref="Behaviors.CompanyScopeBehavior{TRequest,TResponse}"/>
/// (or a test's <c>CurrentCompanyAccessor.Push</c>) put it in scope, and the one answer a
/// handler gives when there is none.
/// </summary>
public static class TenantScope
{
    public const string MissingCompanyMessage = "No active company for this account. Please sign in again.";

    /// <summary>True with the company id when a company is in scope; Guid.Empty counts as none.</summary>
    public static bool TryGetCompanyId(out Guid companyId)
    {
        companyId = CurrentCompanyAccessor.CompanyId is { } id && id != Guid.Empty ? id : Guid.Empty;
        return companyId != Guid.Empty;
    }

    public static Result MissingCompany() => Result.Failure(MissingCompanyMessage);

    public static Result<T> MissingCompany<T>() => Result.Failure<T>(MissingCompanyMessage);
}
