/*
 * Stand-in for the Noundry.Tuxedo package, which NuGet does not serve: only the four query helpers
 * that SelroLix.Core calls on its SqliteConnection, handed on to Dapper. Rows map onto the
 * caller's type by column name; a type without a parameterless constructor (a positional record)
 * is built through its constructor, each value handed on as SQLite returns it (so an INTEGER column
 * needs a long parameter) and NULL giving null or 0, since NULL aggregates come without a column type.
 */
using System.Data;
using System.Reflection;
using Dapper;

namespace Noundry.Tuxedo;

public static class TuxedoExtensions
{
    public static Task<int> ExecuteAsync(this IDbConnection connection, string sql, object? param = null)
        => SqlMapper.ExecuteAsync(connection, sql, param);

    public static Task<T?> ExecuteScalarAsync<T>(this IDbConnection connection, string sql, object? param = null)
        => SqlMapper.ExecuteScalarAsync<T>(connection, sql, param);

    public static async Task<T?> QueryFirstOrDefaultAsync<T>(this IDbConnection connection, string sql, object? param = null)
        => (await connection.QueryAsync<T>(sql, param)).FirstOrDefault();

    public static async Task<IEnumerable<T>> QueryAsync<T>(this IDbConnection connection, string sql, object? param = null)
    {
        var type = typeof(T);
        if (type.IsValueType || type == typeof(string) || type.GetConstructor(Type.EmptyTypes) != null)
            return await SqlMapper.QueryAsync<T>(connection, sql, param);

        var constructor = type.GetConstructors().MaxBy(c => c.GetParameters().Length)!;
        var rows = await SqlMapper.QueryAsync(connection, sql, param);
        return rows.Select(row => (T)Construct(constructor, (IDictionary<string, object?>)row)).ToList();
    }

    private static object Construct(ConstructorInfo constructor, IDictionary<string, object?> row)
        => constructor.Invoke(constructor.GetParameters().Select(p =>
        {
            row.TryGetValue(p.Name!, out var value);
            return value is null or DBNull
                ? (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
                : value;
        }).ToArray());
}
