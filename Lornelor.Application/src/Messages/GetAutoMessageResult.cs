/*
 * Answers the query for the stored outcome of the last automatic message send by reading the
 * Messages.LastResult setting.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Messages;

/// <summary>Reads the stored result of the last automatic message send.</summary>
public sealed record GetAutoMessageResultQuery : IRequest<Result<string>>;

public sealed class GetAutoMessageResultQueryHandler : IRequestHandler<GetAutoMessageResultQuery, Result<string>>
{
    private readonly ISettingsService _settings;

    public GetAutoMessageResultQueryHandler(ISettingsService settings)
    {
        _settings = settings;
    }

    public async Task<Result<string>> Handle(GetAutoMessageResultQuery request, CancellationToken ct)
    {
        var value = await _settings.GetAsync("Messages.LastResult", null, ct);
        // Whatever GetAsync returns, null included, is wrapped as a success; this handler has no
        // failure path.
        return Result.Success(value);
    }
}
