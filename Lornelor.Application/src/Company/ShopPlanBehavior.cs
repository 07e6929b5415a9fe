using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// The refusal a pipeline step returns instead of running the request, built for the request's own
/// response type.
/// </summary>
public static class ShopPlanBehavior<TRequest, TResponse>
{
    /// <summary>
    /// A failed <see cref="Result"/> or <see cref="Result{T}"/> carrying the message; null when
    /// the response is neither, so the caller lets the request go on.
    /// </summary>
    public static object? Failure(string message)
    {
        var type = typeof(TResponse);
        if (type == typeof(Result)) return Result.Failure(message);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Result<>))
        {
            var failure = typeof(Result).GetMethods().First(m =>
                m.Name == "Failure" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType == typeof(string));
            return failure.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [message]);
        }
        return null;
    }
}
