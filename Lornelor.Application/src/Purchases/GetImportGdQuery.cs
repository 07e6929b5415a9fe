using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Purchases;

/// <summary>One GD with its lines and duty breakdown, by ID. Same-company only.</summary>
public sealed record GetImportGdQuery(Guid Id) : IRequest<Result<ImportGdDetailDto>>;
