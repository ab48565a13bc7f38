/*
 * Service-layer contract for entity type T with the same members and signatures as
 * IRepositoryBase<T>, only listed in a slightly different order. It covers entity writes, bulk
 * operations with their string query builders, truncation, reads, counts and aggregates. Results
 * use GenericResponseDto except for Tabulator's TabulatorDto and the synchronous string builders.
 */
using System.Linq.Expressions;
using Lambda.DbTools.Models;
using Lambda.DbTools.Models.Enum;

namespace Lambda.DbTools.Services.Base;

public interface IServiceBase<T>
{
    Task<GenericResponseDto<T>> Create(T entity);
    Task<GenericResponseDto<T>> Update(T entity);
    Task<GenericResponseDto<bool>> Delete(T entity);
    Task<GenericResponseDto<bool>> CreateMultiple(List<T> entities);
    Task<GenericResponseDto<bool>> UpdateMultiple(List<T> entities);
    Task<GenericResponseDto<bool>> DeleteMultiple(List<T> entities);
    /// <summary>
    /// Predicate overload; the preceding DeleteMultiple takes an explicit entity list.
    /// </summary>
    Task<GenericResponseDto<bool>> DeleteMultiple(Expression<Func<T, bool>> expression);
    Task<GenericResponseDto<int>> BulkInsert(List<T> entities);
    Task<GenericResponseDto<int>> BulkUpdate(List<T> entities);
    Task<GenericResponseDto<int>> BulkDelete(List<T> entities);
    Task<GenericResponseDto<bool>> TruncateTable();
    /// <summary>
    /// Synchronous string builders, declared alongside the awaitable Bulk methods of the same
    /// names.
    /// </summary>
    string BulkInsertQuery(List<T> entities);
    string BulkUpdateQuery(List<T> entities);
    string BulkDeleteQuery(List<T> entities);
    
    /// <summary>
    /// select projects to TR; only stringIncludes is accepted for includes here.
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
    /// <summary>
    /// Returns whole entities, so include and includes expressions are accepted in addition to
    /// stringIncludes.
    /// </summary>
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
    /// Requires a filter expression; ordering and includes are optional.
    /// </summary>
    Task<GenericResponseDto<T>> First(
        Expression<Func<T, bool>> expression,
        string[] stringIncludes = null,
        Expression<Func<T, object>> order = null, OrderSort sort = OrderSort.Ascending,
        Expression<Func<T, object>> include = null, Expression<Func<T, object>>[] includes = null
    );
    Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size, Expression<Func<T, bool>> expression,
        Expression<Func<T, object>> order, OrderSort sort);
    Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size,
        Expression<Func<T, object>> order, OrderSort sort);
    /// <summary>
    /// Count is typed long while the Bulk methods return int.
    /// </summary>
    Task<GenericResponseDto<long>> Count(Expression<Func<T, bool>> expression = null);
    Task<GenericResponseDto<TR>> Max<TR>(Expression<Func<T, TR>> entityExpression, Expression<Func<T, bool>> expression = null);
    Task<GenericResponseDto<TR>> Min<TR>(Expression<Func<T, TR>> entityExpression, Expression<Func<T, bool>> expression = null);

    void PrintSql(bool print);
}
