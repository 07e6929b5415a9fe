using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// This query takes no parameters. When the DTO is built without them, PetroleumLevyOn defaults to
/// the levy default and SandboxToken to an empty string.
/// </summary>
public record GetFbrSettingsQuery() : IRequest<Result<FbrSettingsDto>>;

/// <param name="PetroleumLevyOn">How PLFeedPK is worked out: "Direct Sale", "Value" or "Quantity".</param>
/// <param name="SandboxToken">The sandbox-only FBR token — kept apart from <see cref="ApiToken"/>, the Live one.</param>
public sealed record FbrSettingsDto(
    string? ApiUrl,
    string? ApiToken,
    string SandboxUrlSuggestion,
    string ProductionUrlSuggestion,
    bool IsConfigured,
    string PetroleumLevyOn = FbrPetroleumLevy.Default,
    string? SandboxToken = "");
