/*
 * Service counterpart of the raw query contract, with the same three methods and signatures as
 * IQueryRepository.
 */
using System.Data.Common;
using Lambda.DbTools.Models;

namespace Lambda.DbTools.Services.Base;

public interface IQueryService
{
    Task<GenericResponseDto<List<T>>> RawSqlQuery<T>(string query, Func<DbDataReader, T> map);
    Task<GenericResponseDto<int>> ExecuteNonQueryAsync(string query);
    Task<GenericResponseDto<object>> ExecuteScalarAsync(string query);
}
