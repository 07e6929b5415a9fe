/*
 * Declares the shapes for a master-data import lookup: a query with no parameters whose result
 * holds account entries plus plain name lists for categories, brands, warehouses and units.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;
public sealed record MasterImportAccount(string Code, string Name, bool IsGroup, string? NoOpening);
public sealed record MasterImportLists(IReadOnlyList<MasterImportAccount> Accounts, IReadOnlyList<string> Categories,
    IReadOnlyList<string> Brands, IReadOnlyList<string> Warehouses, IReadOnlyList<string> Units);
public sealed record GetMasterImportListsQuery : IRequest<Result<MasterImportLists>>;
