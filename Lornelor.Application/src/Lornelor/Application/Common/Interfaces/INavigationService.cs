/*
 * Route-based page navigation: go to a route with optional parameters, go back, or go to the root.
 */
namespace Lornelor.Application.Common.Interfaces;

public interface INavigationService
{
    Task NavigateToAsync(string route, IDictionary<string, object>? parameters = null);
    Task GoBackAsync();
    Task NavigateToRootAsync();
}
