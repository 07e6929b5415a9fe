using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

/// <summary>The serial-tracked units — the serial-register view.</summary>
public sealed record GetSerialNumbersQuery(string? Search = null, bool InStockOnly = false)
    : IRequest<Result<IReadOnlyList<SerialRowDto>>>;
