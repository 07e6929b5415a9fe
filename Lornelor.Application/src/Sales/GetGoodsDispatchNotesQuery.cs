using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Sales;

/// <summary>List dispatch notes.</summary>
public sealed record GetGoodsDispatchNotesQuery(int Take = 50)
    : IRequest<Result<IReadOnlyList<GoodsDispatchNoteDto>>>;
