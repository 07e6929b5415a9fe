using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Marks an entity as updated when the context is an EF Core DbContext;
/// does nothing otherwise.
/// </summary>
internal static class MasterDataPersistence
{
    public static void MarkUpdated<TEntity>(IApplicationDbContext context, TEntity entity)
        where TEntity : class
    {
        // Update marks the whole entity Modified, so every column is written on save, not only the
        // changed ones.
        if (context is DbContext dbContext)
            dbContext.Update(entity);
    }
}
