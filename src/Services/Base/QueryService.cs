/*
 * Exposes raw SQL query, non-query and scalar calls by forwarding each argument unchanged to an
 * IQueryRepository and returning its response as is.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Lambda.DbTools.Models;
using Lambda.DbTools.Repositories.Base;

namespace Lambda.DbTools.Services.Base;

public class QueryService : IQueryService
{
    IQueryRepository Repository { get; set; }
    public QueryService(IQueryRepository repository)
    {
        Repository = repository;
    }

    /// <summary>
    /// The row mapper is passed through untouched, so it runs inside the repository's read loop.
    /// </summary>
    public async Task<GenericResponseDto<List<T>>> RawSqlQuery<T>(string query, Func<DbDataReader, T> map)
    {
        return await Repository.RawSqlQuery(query, map);
    }

    public async Task<GenericResponseDto<int>> ExecuteNonQueryAsync(string query)
    {
        return await Repository.ExecuteNonQueryAsync(query);
    }

    public async Task<GenericResponseDto<object>> ExecuteScalarAsync(string query)
    {
        return await Repository.ExecuteScalarAsync(query);
    }
}
