using System.Linq.Expressions;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Lornelor.Infrastructure.Persistence;

/// <summary>
/// The SQLite database behind IApplicationDbContext. Rows of a company are seen only inside that
/// company's scope, and soft-deleted rows are hidden, unless a query calls IgnoreQueryFilters.
/// </summary>
public partial class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options,
    ICurrentUserService? currentUser = null, IDeviceService? device = null) : DbContext(options), IApplicationDbContext
{
    /// <summary>The company whose rows the query filters let through; null lets every company through.
    /// It is the request's tenant scope (CompanyScopeBehavior opens the caller's own), so code that
    /// pushes no company (CurrentCompanyAccessor.Push(null)) reads under no tenant, as it means to.</summary>
    public Guid? FilterCompanyId => TenantScope.TryGetCompanyId(out var id) ? id : null;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApplicationDbContext).Assembly);
        foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(e => !e.IsOwned()).ToList())
        {
            var clr = entity.ClrType;
            if (!typeof(BaseEntity).IsAssignableFrom(clr)) continue;
            modelBuilder.Entity(clr).Ignore(nameof(BaseEntity.DomainEvents));
            if (entity.BaseType is null) modelBuilder.Entity(clr).HasQueryFilter(Filter(clr));
            // The entities leave text blank with null whether or not the property is marked nullable,
            // so no text column outside a key is NOT NULL.
            foreach (var text in entity.GetDeclaredProperties().Where(p => p.ClrType == typeof(string) && !p.IsKey()))
                text.IsNullable = true;
            // Every entity takes its Guid id when it is constructed, so a new line added to a loaded
            // document is inserted, not taken for an existing row to update.
            if (entity.BaseType is null && entity.FindPrimaryKey()?.Properties is [{ ClrType: var keyType } key] && keyType == typeof(Guid))
                key.ValueGenerated = ValueGenerated.Never;
        }
    }

    LambdaExpression Filter(Type clr)
    {
        var e = Expression.Parameter(clr, "e");
        Expression body = Expression.Not(Expression.Property(e, nameof(BaseEntity.IsDeleted)));
        var company = clr.GetProperty("CompanyId");
        if (company?.PropertyType == typeof(Guid) || company?.PropertyType == typeof(Guid?))
        {
            var current = Expression.Property(Expression.Constant(this), nameof(FilterCompanyId));
            var value = Expression.Convert(Expression.Property(e, company), typeof(Guid?));
            body = Expression.AndAlso(body, Expression.OrElse(
                Expression.Equal(current, Expression.Constant(null, typeof(Guid?))),
                Expression.Equal(value, current)));
        }
        return Expression.Lambda(body, e);
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
        SaveChangesAsync(currentUser?.UserId?.ToString() ?? "", cancellationToken);

    /// <summary>Stamps the channel on new rows and the modifier, time and channel on changed ones.</summary>
    public Task<int> SaveChangesAsync(string userId, CancellationToken cancellationToken = default)
    {
        var channel = device?.Channel ?? default;
        foreach (var entry in ChangeTracker.Entries<BaseEntity>().ToList())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedVia = channel;
                entry.Entity.ModifiedVia = channel;
                if (string.IsNullOrEmpty(entry.Entity.CreatedBy)) entry.Entity.CreatedBy = userId;
                if (string.IsNullOrEmpty(entry.Entity.DeviceId)) entry.Entity.DeviceId = device?.DeviceId ?? "";
            }
            else if (entry.State == EntityState.Deleted)
            {
                // Removing a row marks it deleted and keeps it (the query filters hide it);
                // PurgeAsync is what takes rows out for good.
                entry.State = EntityState.Modified;
                entry.Entity.IsDeleted = true;
                entry.Entity.ModifiedOn = DateTime.UtcNow;
                entry.Entity.ModifiedVia = channel;
                if (!string.IsNullOrEmpty(userId)) entry.Entity.ModifiedBy = userId;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.ModifiedOn = DateTime.UtcNow;
                entry.Entity.ModifiedVia = channel;
                if (!string.IsNullOrEmpty(userId)) entry.Entity.ModifiedBy = userId;
            }
        }
        return base.SaveChangesAsync(cancellationToken);
    }

    public Task<int> PurgeAsync<T>(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default)
        where T : BaseEntity =>
        Set<T>().IgnoreQueryFilters().Where(where).ExecuteDeleteAsync(cancellationToken);

    public async Task<T> AllOrNothingAsync<T>(Func<Task<T>> work, Func<T, bool> keep, CancellationToken cancellationToken)
    {
        if (Database.CurrentTransaction is not null) return await work();
        await using var transaction = await Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var result = await work();
            if (keep(result))
            {
                await transaction.CommitAsync(cancellationToken);
                return result;
            }
            await transaction.RollbackAsync(cancellationToken);
            ChangeTracker.Clear();
            return result;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            ChangeTracker.Clear();
            throw;
        }
    }
}
