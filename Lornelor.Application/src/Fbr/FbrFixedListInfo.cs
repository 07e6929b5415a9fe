/*
 * Describes one cached fixed FBR list: its name, item count and fetch time.
 */
namespace Lornelor.Application.Features.Fbr;
public sealed record FbrFixedListInfo(string Name, int? Count, DateTime? TakenFromFbrUtc);
