using MediatR;

namespace Lornelor.Application.Features.Company.Queries;

/// <summary>Whether the signed-in business has finished its first-run setup.</summary>
public sealed record IsSetupCompleteQuery : IRequest<bool>;
