using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Models;

namespace Lornelor.Application.Features.Products;

/// <summary>Approve or reject a pending item/account.</summary>
public sealed record DecideMasterCommand(MasterKind Kind, Guid Id, bool Approve) : IRequest<Result>;
