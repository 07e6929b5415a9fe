using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

/// <summary>Reads the units one HS code takes, from FBR.</summary>
public sealed record GetFbrHsUnitsQuery(string HsCode) : IRequest<Result<FbrHsUnitsAnswer>>;

/// <summary>What FBR says about an HS code's units.</summary>
/// <param name="HsCode">The code as it was asked for.</param>
/// <param name="Units">The units FBR names, possibly none.</param>
public sealed record FbrHsUnitsAnswer(string HsCode, IReadOnlyList<string> Units)
{
    /// <summary>The answer in one or two sentences.</summary>
    public string Text => Units.Count == 0
        ? $"FBR fixes no unit for {HsCode}."
        : Units.Count == 1
            ? $"FBR takes {Units[0]} for {HsCode}."
            : $"FBR takes {FbrHsUnitRules.Say(Units)} for {HsCode}.";
}

/// <summary>
/// Answers from the built-in list when it names the code, and asks FBR online only otherwise.
/// </summary>
public sealed class GetFbrHsUnitsQueryHandler(ISettingsService settings, IFbrHsUnits units)
    : IRequestHandler<GetFbrHsUnitsQuery, Result<FbrHsUnitsAnswer>>
{
    public async Task<Result<FbrHsUnitsAnswer>> Handle(GetFbrHsUnitsQuery request, CancellationToken cancellationToken)
    {
        var hs = FbrHsUnitRules.Normalize(request.HsCode);
        if (hs is null) return Result.Failure<FbrHsUnitsAnswer>("An HS code has 8 digits, like 1006.3090.");

        // Null means the list lacks the code; an empty list is still an answer, shown as no fixed
        // unit.
        var known = units.Known(hs);
        if (known is not null) return Result.Success(new FbrHsUnitsAnswer(hs, known));

        // A missing or blank token stops here, before any call to FBR.
        var token = (await settings.GetAsync("Fbr.ApiToken", string.Empty, cancellationToken))?.Trim();
        if (string.IsNullOrWhiteSpace(token))
            return Result.Failure<FbrHsUnitsAnswer>("Save your FBR token in FBR settings to check units with FBR.");

        var fetched = await units.GetAsync(hs, token, cancellationToken);
        // FBR's error text is passed on unchanged.
        return fetched.IsFailure
            ? Result.Failure<FbrHsUnitsAnswer>(fetched.Error)
            : Result.Success(new FbrHsUnitsAnswer(hs, fetched.Value));
    }
}
