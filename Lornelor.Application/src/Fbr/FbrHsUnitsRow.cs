namespace Lornelor.Application.Features.Fbr;

/// <summary>The units FBR takes for one HS code, and when it was asked.</summary>
public sealed record FbrHsUnitsRow(string HsCode, IReadOnlyList<string> Units, DateTime CheckedOn);
