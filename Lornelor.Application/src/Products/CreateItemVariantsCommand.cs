using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products;

/// <summary>Generate **Size × Colour** variant SKUs under an existing product; the result is the
/// number of variants created.</summary>
public sealed record CreateItemVariantsCommand(
    Guid ParentId,
    IReadOnlyList<string> Sizes,
    IReadOnlyList<string> Colours) : IRequest<Result<int>>;
