/*
 * The calls the repositories make on a connection, handed on to Dapper with the same arguments.
 */
using System.Data;
using System.Threading.Tasks;
using Dapper;

namespace WelbeRex.Core.Infrastructure.SQL.Extensions;

/// <summary>
/// Passes every argument straight on to Dapper, so a null timeout, transaction or command type
/// leaves Dapper's own default in place.
/// </summary>
public static class DbConnectionExtensions
{
    public static Task<int> ExecuteAsyncExt(this IDbConnection connection, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
    {
        return connection.ExecuteAsync(sql, param, transaction, commandTimeout, commandType);
    }

    /// <summary>
    /// When the query returns no row, the result is default(T): null for classes, and 0 or false
    /// for value types.
    /// </summary>
    public static Task<T?> QueryFirstOrDefaultAsyncExt<T>(this IDbConnection connection, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
    {
        return connection.QueryFirstOrDefaultAsync<T>(sql, param, transaction, commandTimeout, commandType);
    }
}
