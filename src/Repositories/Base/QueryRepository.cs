/*
 * Runs raw SQL text on the DbContext's own database connection and wraps the outcome in a
 * GenericResponseDto. Each method creates a command on the context's DbConnection, opens the
 * connection through the context, executes, and passes the result to GenericResponseGenerator.Ok;
 * any exception becomes an Error response holding its message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Lambda.DbTools.Models;
using Lambda.DbTools.Utils;
using Microsoft.EntityFrameworkCore;

namespace Lambda.DbTools.Repositories.Base;

public class QueryRepository<TContext> : IQueryRepository where TContext : DbContext
{
    protected TContext Context { get; }

    public QueryRepository(TContext context)
    {
        Context = context;
    }

    public async Task<GenericResponseDto<List<T>>> RawSqlQuery<T>(string query, Func<DbDataReader, T> map)
    {
        try
        {
            // The using disposes the command only, not the connection the context owns.
            using var command = Context.Database.GetDbConnection().CreateCommand();
            command.CommandText = query;
            command.CommandType = CommandType.Text;

            // The connection is opened through the context rather than directly and is not closed
            // here.
            await Context.Database.OpenConnectionAsync();

            using var result = await command.ExecuteReaderAsync();

            var entities = new List<T>();

            // map is called while the reader sits on each row, so it must read what it needs
            // before returning.
            while (await result.ReadAsync())
            {
                entities.Add(map(result));
            }

            return await GenericResponseGenerator<List<T>>.Ok(entities);
        }
        catch (Exception e)
        {
            // Failures, including ones thrown by map, are returned as an error carrying only the
            // message instead of propagating.
            return await GenericResponseGenerator<List<T>>.Error(e.Message);
        }
    }

    public async Task<GenericResponseDto<int>> ExecuteNonQueryAsync(string query)
    {
        try
        {
            using var command = Context.Database.GetDbConnection().CreateCommand();
            command.CommandText = query;
            command.CommandType = CommandType.Text;

            await Context.Database.OpenConnectionAsync();
            return await GenericResponseGenerator<int>.Ok(await command.ExecuteNonQueryAsync());
        }
        catch (Exception e)
        {
            return await GenericResponseGenerator<int>.Error(e.Message);
        }
    }

    public async Task<GenericResponseDto<object>> ExecuteScalarAsync(string query)
    {
        try
        {
            using var command = Context.Database.GetDbConnection().CreateCommand();
            command.CommandText = query;
            command.CommandType = CommandType.Text;

            await Context.Database.OpenConnectionAsync();
            return await GenericResponseGenerator<object>.Ok(await command.ExecuteScalarAsync());
        }
        catch (Exception e)
        {
            return await GenericResponseGenerator<object>.Error(e.Message);
        }
    }
}
