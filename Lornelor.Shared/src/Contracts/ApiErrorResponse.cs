/*
 * Carries one error message plus, optionally, validation messages grouped by key; ValidationErrors
 * defaults to null.
 */
namespace Lornelor.Shared.Contracts;

public sealed record ApiErrorResponse(
    string Error,
    IDictionary<string, string[]>? ValidationErrors = null);
