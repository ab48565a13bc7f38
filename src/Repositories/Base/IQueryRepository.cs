/*
 * Raw query contract: a list built by a DbDataReader mapper, an int non-query result, and an
 * object scalar.
 */
using System.Data.Common;
using Lambda.DbTools.Models;

namespace Lambda.DbTools.Repositories.Base;

public interface IQueryRepository
{
    Task<GenericResponseDto<List<T>>> RawSqlQuery<T>(string query, Func<DbDataReader, T> map);
    Task<GenericResponseDto<int>> ExecuteNonQueryAsync(string query);
    Task<GenericResponseDto<object>> ExecuteScalarAsync(string query);
}
