/*
 * Holds the one mobile overview route, nested under api/lan/mobile as a const string.
 */
namespace Lornelor.Shared.Contracts;

public static class MobileRoutes
{
    public const string Overview = "api/lan/mobile/overview";
}
