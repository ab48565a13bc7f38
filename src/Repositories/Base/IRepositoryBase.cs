/*
 * Declares the asynchronous data-access contract for one entity type T: single and list create,
 * update and delete, a predicate delete, bulk operations with matching query builders, table
 * truncation, filtered and sorted reads with paging parameters, and aggregates. Most results
 * arrive wrapped in GenericResponseDto, while Tabulator returns TabulatorDto and the three query
 * builders return plain strings synchronously. Filters, orderings, projections and includes are
 * LINQ expression trees, so callers pass lambdas rather than compiled delegates.
 */
using System.Linq.Expressions;
using Lambda.DbTools.Models;
using Lambda.DbTools.Models.Enum;

namespace Lambda.DbTools.Repositories.Base;

public interface IRepositoryBase<T>
{
    Task<GenericResponseDto<T>> Create(T entity);
    Task<GenericResponseDto<T>> Update(T entity);
    Task<GenericResponseDto<bool>> Delete(T entity);
    Task<GenericResponseDto<bool>> CreateMultiple(List<T> entities);
    Task<GenericResponseDto<bool>> DeleteMultiple(List<T> entities);
    Task<GenericResponseDto<bool>> UpdateMultiple(List<T> entities);
    /// <summary>
    /// Overload that chooses the rows by predicate instead of by a list of entities.
    /// </summary>
    Task<GenericResponseDto<bool>> DeleteMultiple(Expression<Func<T, bool>> expression);
    Task<GenericResponseDto<int>> BulkInsert(List<T> entities);
    Task<GenericResponseDto<int>> BulkUpdate(List<T> entities);
    Task<GenericResponseDto<int>> BulkDelete(List<T> entities);
    Task<GenericResponseDto<bool>> TruncateTable();
    /// <summary>
    /// Returns a string rather than a task, so building it needs no await, unlike BulkInsert.
    /// </summary>
    string BulkInsertQuery(List<T> entities);
    string BulkUpdateQuery(List<T> entities);
    string BulkDeleteQuery(List<T> entities);
    /// <summary>
    /// Projecting read: select maps each T to TR, and unlike the entity-returning Where it takes no
    /// include or includes expressions, only stringIncludes.
    /// </summary>
    Task<GenericResponseDto<List<TR>>> Where<TR>(
        Expression<Func<T, TR>> select,
        Expression<Func<T, bool>> expression = null,
        Expression<Func<T, object>> order = null,
        OrderSort sort = OrderSort.Ascending,
        int page = 0,
        int size = 0,
        //----------------------
        int? totalCount = null,
        bool takeOnly = false, //no need to calculate total count
        string[] stringIncludes = null,
        //----------------------
        Expression<Func<T, object>> thenOrder = null,
        OrderSort thenSort = OrderSort.Ascending
    );
    Task<GenericResponseDto<List<T>>> Where(
        Expression<Func<T, bool>> expression = null,
        Expression<Func<T, object>> order = null,
        OrderSort sort = OrderSort.Ascending,
        int page = 0,
        int size = 0,
        //----------------------
        int? totalCount = null,
        bool takeOnly = false, //no need to calculate total count
        string[] stringIncludes = null,
        //----------------------
        Expression<Func<T, object>> include = null,
        Expression<Func<T, object>>[] includes = null,
        //----------------------
        Expression<Func<T, object>> thenOrder = null,
        OrderSort thenSort = OrderSort.Ascending
    );

    /// <summary>
    /// expression has no default, so a filter must always be given.
    /// </summary>
    Task<GenericResponseDto<T>> First(
        Expression<Func<T, bool>> expression,
        string[] stringIncludes = null,
        Expression<Func<T, object>> order = null, OrderSort sort = OrderSort.Ascending,
        Expression<Func<T, object>> include = null, Expression<Func<T, object>>[] includes = null
    );

    /// <summary>
    /// Returns TabulatorDto instead of GenericResponseDto; the next overload is the same without a
    /// filter.
    /// </summary>
    Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size, Expression<Func<T, bool>> expression,
        Expression<Func<T, object>> order, OrderSort sort);
    Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size,
        Expression<Func<T, object>> order, OrderSort sort);
    Task<GenericResponseDto<long>> Count(Expression<Func<T, bool>> expression = null);
    /// <summary>
    /// TR is the type of the value picked by entityExpression.
    /// </summary>
    Task<GenericResponseDto<TR>> Max<TR>(Expression<Func<T, TR>> entityExpression, Expression<Func<T, bool>> expression = null);
    Task<GenericResponseDto<TR>> Min<TR>(Expression<Func<T, TR>> entityExpression, Expression<Func<T, bool>> expression = null);
    void PrintSql(bool print);
}
