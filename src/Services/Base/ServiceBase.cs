/*
 * Gives entity services a shared layer that forwards every create, update, delete, bulk, query,
 * paging and aggregate call to one IRepositoryBase<T> set at construction. No method adds logic or
 * validation; each returns the repository's result unchanged, so behaviour lives in the
 * repository.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Lambda.DbTools.Models;
using Lambda.DbTools.Models.Enum;
using Lambda.DbTools.Repositories.Base;

namespace Lambda.DbTools.Services.Base;

/// <summary>
/// Abstract, so a concrete service must subclass it and supply the repository through the protected
/// constructor.
/// </summary>
public abstract class ServiceBase<T> : IServiceBase<T> where T : class
{
    /// <summary>
    /// Set only by the constructor; every method below reads it and none checks it for null.
    /// </summary>
    private IRepositoryBase<T> Repository { get; set; }

    protected ServiceBase(IRepositoryBase<T> repository)
    {
        Repository = repository;
    }

    public async Task<GenericResponseDto<T>> Create(T entity)
    {
        return await Repository.Create(entity);
    }

    public async Task<GenericResponseDto<T>> Update(T entity)
    {
        return await Repository.Update(entity);
    }

    public async Task<GenericResponseDto<bool>> Delete(T entity)
    {
        return await Repository.Delete(entity);
    }

    public async Task<GenericResponseDto<bool>> CreateMultiple(List<T> entities)
    {
        return await Repository.CreateMultiple(entities);
    }

    public async Task<GenericResponseDto<bool>> UpdateMultiple(List<T> entities)
    {
        return await Repository.UpdateMultiple(entities);
    }

    public async Task<GenericResponseDto<bool>> DeleteMultiple(List<T> entities)
    {
        return await Repository.DeleteMultiple(entities);
    }

    public async Task<GenericResponseDto<bool>> DeleteMultiple(Expression<System.Func<T, bool>> expression)
    {
        return await Repository.DeleteMultiple(expression);
    }

    public async Task<GenericResponseDto<int>> BulkInsert(List<T> entities)
    {
        return await Repository.BulkInsert(entities);
    }

    public async Task<GenericResponseDto<int>> BulkUpdate(List<T> entities)
    {
        return await Repository.BulkUpdate(entities);
    }

    public async Task<GenericResponseDto<int>> BulkDelete(List<T> entities)
    {
        return await Repository.BulkDelete(entities);
    }

    public async Task<GenericResponseDto<bool>> TruncateTable()
    {
        return await Repository.TruncateTable();
    }

    /// <summary>
    /// Returns the repository's string directly, with no response wrapper and no await.
    /// </summary>
    public string BulkInsertQuery(List<T> entities)
    {
        return Repository.BulkInsertQuery(entities);
    }

    public string BulkUpdateQuery(List<T> entities)
    {
        return Repository.BulkUpdateQuery(entities);
    }

    public string BulkDeleteQuery(List<T> entities)
    {
        return Repository.BulkDeleteQuery(entities);
    }

    /// <summary>
    /// Arguments are forwarded by position, so this list must stay in the same order as the
    /// repository's Where. Defaults declared here apply only to callers whose static type is this
    /// class or a subclass; calls through an interface use that interface's defaults.
    /// </summary>
    public async Task<GenericResponseDto<List<TR>>> Where<TR>(Expression<System.Func<T, TR>> select, Expression<System.Func<T, bool>> expression = null,
        Expression<System.Func<T, object>> order = null,
        OrderSort sort = OrderSort.Ascending, int page = 0, int size = 0, int? totalCount = null, bool takeOnly = false,
        string[] stringIncludes = null, Expression<System.Func<T, object>> thenOrder = null,
        OrderSort thenSort = OrderSort.Ascending)
    {
        return await Repository.Where(select, expression, order, sort, page, size, totalCount, takeOnly, stringIncludes, thenOrder, thenSort);
    }
    
    /// <summary>
    /// This overload takes no projection but accepts include and includes, which the projecting
    /// Where above does not pass.
    /// </summary>
    public async Task<GenericResponseDto<List<T>>> Where(Expression<System.Func<T, bool>> expression = null, Expression<System.Func<T, object>> order = null,
        OrderSort sort = OrderSort.Ascending, int page = 0, int size = 0, int? totalCount = null, bool takeOnly = false,
        string[] stringIncludes = null, Expression<System.Func<T, object>> include = null,
        Expression<System.Func<T, object>>[] includes = null, Expression<System.Func<T, object>> thenOrder = null,
        OrderSort thenSort = OrderSort.Ascending)
    {
        return await Repository.Where(expression, order, sort, page, size, totalCount, takeOnly, stringIncludes, include, includes, thenOrder, thenSort);
    }

    /// <summary>
    /// The filter is required here, unlike in Where and Count.
    /// </summary>
    public async Task<GenericResponseDto<T>> First(Expression<System.Func<T, bool>> expression, string[] stringIncludes = null,
        Expression<System.Func<T, object>> order = null, OrderSort sort = OrderSort.Ascending, Expression<System.Func<T, object>> include = null,
        Expression<System.Func<T, object>>[] includes = null)
    {
        return await Repository.First(expression, stringIncludes, order, sort, include, includes);
    }

    /// <summary>
    /// This overload filters with expression; the one below only pages and sorts.
    /// </summary>
    public async Task<TabulatorDto<TR>> Tabulator<TR>(Expression<System.Func<T, TR>> select, int page, int size,
        Expression<System.Func<T, bool>> expression, Expression<System.Func<T, object>> order, OrderSort sort)
    {
        return await Repository.Tabulator(select, page, size, expression, order, sort);
    }

    public async Task<TabulatorDto<TR>> Tabulator<TR>(Expression<System.Func<T, TR>> select, int page, int size,
        Expression<System.Func<T, object>> order, OrderSort sort)
    {
        return await Repository.Tabulator(select, page, size, order, sort);
    }

    public async Task<GenericResponseDto<long>> Count(Expression<System.Func<T, bool>> expression = null)
    {
        return await Repository.Count(expression);
    }

    public async Task<GenericResponseDto<TR>> Max<TR>(Expression<System.Func<T, TR>> entityExpression, Expression<System.Func<T, bool>> expression = null)
    {
        return await Repository.Max(entityExpression, expression);
    }

    public async Task<GenericResponseDto<TR>> Min<TR>(Expression<System.Func<T, TR>> entityExpression, Expression<System.Func<T, bool>> expression = null)
    {
        return await Repository.Min(entityExpression, expression);
    }

    /// <summary>
    /// Forwards the flag as is; the repository decides what printing means.
    /// </summary>
    public void PrintSql(bool print)
    {
        Repository.PrintSql(print);
    }
}
