using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Bir sonraki müşteri kodunu döner.
/// </summary>
public record GetNextCustomerCodeQuery : IRequest<Result<string>>;
