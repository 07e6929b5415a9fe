using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>Delete a brand of the active company.</summary>
public record DeleteBrandCommand(Guid Id) : IRequest<Result>;
