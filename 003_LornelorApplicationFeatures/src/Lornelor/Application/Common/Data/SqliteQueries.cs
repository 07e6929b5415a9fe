using System.Data;
using System.Data.Common;

namespace Lornelor.Application.Common;

/// <summary>
/// Small reads made straight on the database connection, for the places that need one value
/// without loading entities. Every value travels as a parameter.
/// </summary>
public static class SqliteQueries
{
    /// <summary>
    /// The JSON text stored as the <see cref="Domain.Entities.AppSetting"/> <paramref name="key"/>
    /// under <paramref name="category"/> for the company in scope; null when there is none, or no
    /// company is in scope.
    /// </summary>
    public static async Task<string?> GetJsonSettingAsync(DbConnection connection, string category, string key,
        CancellationToken cancellationToken = default)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return null;

        var opened = connection.State != ConnectionState.Open;
        if (opened) await connection.OpenAsync(cancellationToken);
        try
        {
            await using var command = connection.CreateCommand();
            // EF Core's SQLite provider stores a Guid as upper-case text.
            command.CommandText =
                "SELECT \"Value\" FROM \"AppSettings\" " +
                "WHERE \"CompanyId\" = $company AND \"Category\" = $category AND \"Key\" = $key AND \"IsDeleted\" = 0 " +
                "ORDER BY \"ModifiedOn\" DESC LIMIT 1";
            Add(command, "$company", companyId.ToString().ToUpperInvariant());
            Add(command, "$category", category);
            Add(command, "$key", key);
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return value is string text && !string.IsNullOrWhiteSpace(text) ? text : null;
        }
        finally
        {
            if (opened) await connection.CloseAsync();
        }
    }

    private static void Add(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
