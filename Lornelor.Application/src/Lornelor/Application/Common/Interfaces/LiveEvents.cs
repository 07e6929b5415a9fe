/*
 * Route of the live endpoint and the event names it carries, such as the bell and chat pings.
 */
namespace Lornelor.Application.Common.Interfaces;

public static class LiveEvents
{
    public const string Path = "api/v1/live";
    public const string Bell = "bell";
    public const string Chat = "chat";
    public const string ChatRead = "chat-read";
    public const string SignedOut = "signed-out";
}
