/*
 * Generic Entity Framework Core repository for one entity type, built on a caller-supplied
 * DbContext. Single and list writes go through the change tracker and a shared SaveAsync, and on
 * failure the entities are detached. Bulk writes and truncation instead run SQL text built by
 * MySqlBulkQueryGenerator, and do not touch tracked state. Reads compose an IQueryable step by
 * step: includes, then filter, then ordering, then paging or offset. Every public call except the
 * query-text builders reports its result or error in a response object rather than throwing. The
 * only mutable state is the per-instance _printSql flag; when set, each query writes its SQL to
 * the console before running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Lambda.DbTools.Models;
using Lambda.DbTools.Utils;
using Lambda.DbTools.Models.Enum;
using Microsoft.EntityFrameworkCore;

// ReSharper disable ExplicitCallerInfoArgument
#pragma warning disable CS0618

namespace Lambda.DbTools.Repositories.Base
{
    /// <summary>
    /// T must be a reference type because DbContext.Set&lt;T&gt;() requires one, and TContext is
    /// the concrete context that subclasses pass in.
    /// </summary>
    public abstract class RepositoryBase<TContext, T> : IRepositoryBase<T> where TContext : DbContext
        where T : class
    {
        /// <summary>
        /// Off by default and changed only through PrintSql. Every query method reads it, so
        /// toggling it on one instance affects all later calls on that instance.
        /// </summary>
        private bool _printSql = false;
        /// <summary>
        /// All methods share this one context and its change tracker, so a failed or pending change
        /// from one call is visible to the next. Nothing in this class disposes it.
        /// </summary>
        protected TContext Context { get; }

        protected RepositoryBase(TContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Adds the entity as Added and saves at once. On success the tracked entry's entity is
        /// returned, which is the same instance, now carrying any store-generated keys.
        /// </summary>
        public async Task<GenericResponseDto<T>> Create(T entity)
        {
            try
            {
                var result = Context.Set<T>().Add(entity);
                await SaveAsync();
                return await GenericResponseGenerator<T>.Ok(result.Entity);
            }
            catch (Exception exception)
            {
                // Without detaching, the entity stays tracked as Added, and the next SaveChanges
                // on this shared context would try to insert it again and fail the same way. The
                // message prefers the inner exception, which for database errors usually holds the
                // provider's text.
                Context.Entry(entity).State = EntityState.Detached;
                return await GenericResponseGenerator<T>.Error(
                    exception.InnerException == null ? exception.Message : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Update attaches the entity and marks it Modified, so all its columns are written, not
        /// only the changed ones.
        /// </summary>
        public async Task<GenericResponseDto<T>> Update(T entity)
        {
            try
            {
                // If another instance with the same key is already tracked, this line throws and
                // the catch reports it as an error.
                var result = Context.Set<T>().Update(entity);
                await SaveAsync();
                return await GenericResponseGenerator<T>.Ok(result.Entity);
            }
            catch (Exception exception)
            {
                Context.Entry(entity).State = EntityState.Detached;
                return await GenericResponseGenerator<T>.Error(
                    exception.InnerException == null ? exception.Message : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Returns Ok(true) only after SaveChanges succeeds. A missing row shows up as a
        /// concurrency exception from the save, which becomes an Error response.
        /// </summary>
        public async Task<GenericResponseDto<bool>> Delete(T entity)
        {
            try
            {
                Context.Set<T>().Remove(entity);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception exception)
            {
                Context.Entry(entity).State = EntityState.Detached;
                return await GenericResponseGenerator<bool>.Error(
                    exception.InnerException == null ? exception.Message : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// The list versions share one SaveChanges, so either every entity in the list is written
        /// or the save fails as a whole.
        /// </summary>
        public async Task<GenericResponseDto<bool>> CreateMultiple(List<T> entities)
        {
            try
            {
                // An empty or null list does no database work and still reports success. The catch
                // below checks for null for the same reason.
                if (entities == null || entities.Count == 0) return await GenericResponseGenerator<bool>.Ok(true);

                Context.Set<T>().AddRange(entities);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception exception)
            {
                // Each entity is detached so none of the batch stays pending in the context.
                // Unlike the single-entity methods, the error text here is only the outer
                // exception message, without the inner detail.
                if (entities != null)
                    foreach (var entity in entities)
                    {
                        Context.Entry(entity).State = EntityState.Detached;
                    }

                return await GenericResponseGenerator<bool>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Same flow as CreateMultiple, but with UpdateRange, so every entity is marked Modified in
        /// full.
        /// </summary>
        public async Task<GenericResponseDto<bool>> UpdateMultiple(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return await GenericResponseGenerator<bool>.Ok(true);

                Context.Set<T>().UpdateRange(entities);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception exception)
            {
                if (entities != null)
                    foreach (var entity in entities)
                    {
                        Context.Entry(entity).State = EntityState.Detached;
                    }

                return await GenericResponseGenerator<bool>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Same flow as CreateMultiple, but with RemoveRange. Entities not yet tracked are attached
        /// as Deleted.
        /// </summary>
        public async Task<GenericResponseDto<bool>> DeleteMultiple(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return await GenericResponseGenerator<bool>.Ok(true);

                Context.Set<T>().RemoveRange(entities);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception exception)
            {
                if (entities != null)
                    foreach (var entity in entities)
                    {
                        Context.Entry(entity).State = EntityState.Detached;
                    }

                return await GenericResponseGenerator<bool>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Loads every matching row first, then deletes them through the change tracker, so the
        /// cost grows with the number of matches.
        /// </summary>
        public async Task<GenericResponseDto<bool>> DeleteMultiple(Expression<Func<T, bool>> expression)
        {
            // This load is outside the try block, so a failing filter or connection error here
            // propagates to the caller as an exception instead of an Error response.
            var entities = await Context.Set<T>().Where(expression).ToListAsync();
            if (entities.Count == 0) return await GenericResponseGenerator<bool>.Ok(true);

            try
            {
                Context.Set<T>().RemoveRange(entities);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception exception)
            {
                foreach (var entity in entities)
                {
                    Context.Entry(entity).State = EntityState.Detached;
                }

                return await GenericResponseGenerator<bool>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Runs generated SQL directly with ExecuteSqlRawAsync, so the change tracker is not
        /// involved: tracked copies of these entities are not updated, and nothing is detached on
        /// failure.
        /// </summary>
        public async Task<GenericResponseDto<int>> BulkInsert(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return await GenericResponseGenerator<int>.Ok(0);

                // A new generator is created on each call. The SQL text comes from the entity
                // values themselves and runs as raw text with no parameters.
                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                var query = queryGenerator.InsertQuery(typeof(T), entities);
                if (_printSql)
                {
                    System.Console.WriteLine("BulkInsert------- \n " + query);
                }
                // The Ok value is the affected-row count that the provider reports for the whole
                // statement. It can differ from entities.Count, for example when rows are
                // unchanged.
                return await GenericResponseGenerator<int>.Ok(
                    await Context.Database.ExecuteSqlRawAsync(query));
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<int>.Error(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Same flow as BulkInsert, using the generator's update statement. A null or empty list
        /// returns Ok(0) without touching the database.
        /// </summary>
        public async Task<GenericResponseDto<int>> BulkUpdate(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return await GenericResponseGenerator<int>.Ok(0);

                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                var query = queryGenerator.UpdateQuery(typeof(T), entities);
                if (_printSql)
                {
                    System.Console.WriteLine("BulkUpdate------- \n " + query);
                }
                return await GenericResponseGenerator<int>.Ok(await Context.Database.ExecuteSqlRawAsync(query));
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<int>.Error(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Same flow as BulkInsert, using the generator's delete statement for the listed entities.
        /// </summary>
        public async Task<GenericResponseDto<int>> BulkDelete(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return await GenericResponseGenerator<int>.Ok(0);

                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                var query = queryGenerator.DeleteQuery(typeof(T), entities);
                if (_printSql)
                {
                    System.Console.WriteLine("BulkDelete------- \n " + query);
                }
                return await GenericResponseGenerator<int>.Ok(await Context.Database.ExecuteSqlRawAsync(query));
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<int>.Error(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Unlike the other bulk calls, this one runs through ExecuteNonQueryAsync, which opens the
        /// connection explicitly and reports failure as a status code instead of throwing.
        /// </summary>
        public async Task<GenericResponseDto<bool>> TruncateTable()
        {
            try
            {
                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                var query = queryGenerator.TruncateTableQuery();
                if (_printSql)
                {
                    System.Console.WriteLine("TruncateTable------- \n " + query);
                }
                // The int result is discarded; only the status decides success. The outer catch
                // handles failures from building the query, because execution errors are already
                // turned into responses by ExecuteNonQueryAsync.
                var results = await ExecuteNonQueryAsync(query);
                return results.ResponseStatusCode != ResponseStatusCode.Ok
                    ? await GenericResponseGenerator<bool>.Error(results.ErrorMessage)
                    : await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<bool>.Error(e.Message);
            }
        }


        /// <summary>
        /// Returns the SQL text without running it. A null or empty list gives an empty string.
        /// </summary>
        public string BulkInsertQuery(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return "";

                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                return queryGenerator.InsertQuery(typeof(T), entities);
            }
            catch (Exception e)
            {
                // On failure, the exception message is returned in place of the SQL, so the caller
                // gets a plain string either way.
                return e.Message;
            }
        }

        public string BulkUpdateQuery(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return "";

                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                return queryGenerator.UpdateQuery(typeof(T), entities);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public string BulkDeleteQuery(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0) return "";

                var queryGenerator = new MySqlBulkQueryGenerator<T>();
                return queryGenerator.DeleteQuery(typeof(T), entities);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Projects each row through select and runs the projection in the database. The page,
        /// size, totalCount and takeOnly arguments choose between three modes: no paging, an
        /// offset-and-take slice, or page-numbered paging with metadata.
        /// </summary>
        public async Task<GenericResponseDto<List<TR>>> Where<TR>(Expression<Func<T, TR>> select,
            Expression<Func<T, bool>>? expression = null,
            Expression<Func<T, object>>? order = null, OrderSort sort = OrderSort.Ascending, int page = 0, int size = 0,
            int? totalCount = null, bool takeOnly = false,
            string[]? stringIncludes = null, Expression<Func<T, object>>? thenOrder = null,
            OrderSort thenSort = OrderSort.Ascending)
        {
            try
            {
                // This shortcut skips the query when the caller already knows the total. For
                // example, with page 3, size 10 and totalCount 20, the offset 20 is at or past the
                // end, so an empty list is returned with no paging metadata.
                if (!takeOnly && page > 0 && size > 0 && totalCount != null && (page - 1) * size >= totalCount)
                    return await GenericResponseGenerator<List<TR>>.Ok(new List<TR>());

                PagingDto? paging = null;
                var query = Context.Set<T>().AsQueryable();
                // Navigation paths are given as strings and are only checked when the query runs.
                // A bad path throws there and ends up in the catch.
                if (stringIncludes != null)
                    foreach (var include in stringIncludes)
                        query = query.Include(include);

                if (expression != null)
                    query = query.Where(expression);

                // The secondary order applies only when a primary order is given. Without order,
                // thenOrder is ignored and no ordering is added.
                if (order != null)
                    if (thenOrder != null)
                    {
                        if (sort == OrderSort.Ascending && thenSort == OrderSort.Ascending)
                            query = query.OrderBy(order).ThenBy(thenOrder);
                        else if (sort == OrderSort.Ascending && thenSort == OrderSort.Descending)
                            query = query.OrderBy(order).ThenByDescending(thenOrder);
                        else if (sort == OrderSort.Descending && thenSort == OrderSort.Ascending)
                            query = query.OrderByDescending(order).ThenBy(thenOrder);
                        else
                            query = query.OrderByDescending(order).ThenByDescending(thenOrder);
                    }
                    else
                    {
                        if (sort == OrderSort.Ascending)
                            query = query.OrderBy(order);
                        else
                            query = query.OrderByDescending(order);
                    }

                // اگر paging.TakeOnly == true باشد بازگشت مقدار آغازین و پایانی تاثیر ندارد
                if (takeOnly && size > 0)
                {
                    // In this mode page is used as a raw row offset, not a page number. For
                    // example, page 5 and size 10 skip 5 rows and return up to 10. No count query
                    // runs and no paging metadata is returned.
                    query = query.Skip(page);
                    query = query.Take(size);
                }

                // اگر paging.TakeOnly == true باشد یا دسترسی به کل تعداد داده ها امکان پذیر نباشد بازگشت مقدار آغازین و پایانی تاثیر ندارد
                else if (page > 0 && size > 0)
                {
                    // A caller-supplied totalCount is used as is. Otherwise the count runs on the
                    // unincluded set with the same filter, which is a second round trip.
                    int totalRow;
                    if (totalCount != null)
                        totalRow = totalCount.Value;
                    else if (expression != null)
                        totalRow = await Context.Set<T>().CountAsync(expression);
                    else
                        totalRow = await Context.Set<T>().CountAsync();

                    // Same end-of-data rule as the shortcut above, now with the computed total.
                    // For example, page 4, size 10 and a total of 30 rows give an offset of 30 and
                    // an empty list.
                    if ((page - 1) * size >= totalRow)
                        return await GenericResponseGenerator<List<TR>>.Ok(new List<TR>());

                    // محاسبه نهایی مقدار دو مقدار آغازین و پایانی مورد نیاز
                    var pageCount = (int)Math.Ceiling((float)totalRow / size);
                    // Pages are 1-based. For example, page 2 and size 10 skip 10 rows and take
                    // rows 11 to 20. With a total of 25, pageCount is ceil(25/10), which is 3.
                    query = query.Skip((page - 1) * size);
                    query = query.Take(size);

                    // Metadata is attached only in page-numbered mode. The other two modes return
                    // a bare list.
                    paging = new PagingDto
                    {
                        CurrentPage = page,
                        PageSize = size,
                        PageCount = pageCount,
                        TotalItems = totalRow
                    };
                }

                // ToQueryString only renders the SQL; the query runs on the next step.
                if (_printSql)
                {
                    var sql = query.Select(select).ToQueryString();
                    System.Console.WriteLine("Where------- \n " + sql);
                }

                // The projection is applied last, so filtering, ordering and paging all work on T
                // before the results are shaped into TR.
                var result = await query.Select(select).ToListAsync();
                return paging != null
                    ? await GenericResponseGenerator<List<TR>>.Ok(result, paging)
                    : await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<List<TR>>.Error(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Same three paging modes as the projecting overload, but it returns whole entities. It
        /// also accepts include expressions besides string paths.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Where(Expression<Func<T, bool>>? expression = null,
            Expression<Func<T, object>>? order = null, OrderSort sort = OrderSort.Ascending, int page = 0, int size = 0,
            int? totalCount = null, bool takeOnly = false,
            string[]? stringIncludes = null, Expression<Func<T, object>>? include = null,
            Expression<Func<T, object>>[]? includes = null, Expression<Func<T, object>>? thenOrder = null,
            OrderSort thenSort = OrderSort.Ascending)
        {
            try
            {
                if (!takeOnly && page > 0 && size > 0 && totalCount != null && (page - 1) * size >= totalCount)
                    return await GenericResponseGenerator<List<T>>.Ok(new List<T>());

                PagingDto? paging = null;
                var query = Context.Set<T>().AsQueryable();
                // String paths are used only when no include expressions are given. If includes
                // has elements, stringIncludes is ignored entirely.
                if (stringIncludes != null)
                    if (includes == null || includes.Length == 0)
                        foreach (var includePath in stringIncludes)
                            query = query.Include(includePath);

                // Each expression in includes is applied in order. The single include below is
                // added on top of these, so both forms can be combined.
                if (includes != null)
                    foreach (var includeExpression in includes)
                        query = query.Include(includeExpression);

                // The same navigation may be included twice if it is also in includes; EF merges
                // the duplicate.
                if (include != null)
                    query = query.Include(include);

                if (expression != null)
                    query = query.Where(expression);

                if (order != null)
                    if (thenOrder != null)
                    {
                        if (sort == OrderSort.Ascending && thenSort == OrderSort.Ascending)
                            query = query.OrderBy(order).ThenBy(thenOrder);
                        else if (sort == OrderSort.Ascending && thenSort == OrderSort.Descending)
                            query = query.OrderBy(order).ThenByDescending(thenOrder);
                        else if (sort == OrderSort.Descending && thenSort == OrderSort.Ascending)
                            query = query.OrderByDescending(order).ThenBy(thenOrder);
                        else
                            query = query.OrderByDescending(order).ThenByDescending(thenOrder);
                    }
                    else
                    {
                        if (sort == OrderSort.Ascending)
                            query = query.OrderBy(order);
                        else
                            query = query.OrderByDescending(order);
                    }

                // اگر paging.TakeOnly == true باشد بازگشت مقدار آغازین و پایانی تاثیر ندارد
                if (takeOnly && size > 0)
                {
                    query = query.Skip(page);
                    query = query.Take(size);
                }

                // اگر paging.TakeOnly == true باشد یا دسترسی به کل تعداد داده ها امکان پذیر نباشد بازگشت مقدار آغازین و پایانی تاثیر ندارد
                else if (page > 0 && size > 0)
                {
                    int totalRow;
                    if (totalCount != null)
                        totalRow = totalCount.Value;
                    else if (expression != null)
                        totalRow = await Context.Set<T>().CountAsync(expression);
                    else
                        totalRow = await Context.Set<T>().CountAsync();

                    if ((page - 1) * size >= totalRow)
                        return await GenericResponseGenerator<List<T>>.Ok(new List<T>());

                    // محاسبه نهایی مقدار دو مقدار آغازین و پایانی مورد نیاز
                    var pageCount = (int)Math.Ceiling((float)totalRow / size);
                    query = query.Skip((page - 1) * size);
                    query = query.Take(size);

                    paging = new PagingDto
                    {
                        CurrentPage = page,
                        PageSize = size,
                        PageCount = pageCount,
                        TotalItems = totalRow
                    };
                }

                if (_printSql)
                {
                    var sql = query.ToQueryString();
                    System.Console.WriteLine("Where------- \n " + sql);
                }

                var result = await query.ToListAsync();
                return paging != null
                    ? await GenericResponseGenerator<List<T>>.Ok(result, paging)
                    : await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<List<T>>.Error(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Returns the first entity matching expression, after the same include rules as Where and
        /// an optional single ordering. Without an order, which matching row counts as first is
        /// left to the database.
        /// </summary>
        public async Task<GenericResponseDto<T>> First(Expression<Func<T, bool>> expression,
            string[]? stringIncludes = null, Expression<Func<T, object>>? order = null, OrderSort sort = OrderSort.Ascending,
            Expression<Func<T, object>>? include = null, Expression<Func<T, object>>[]? includes = null)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                if (stringIncludes != null)
                    if (includes == null || includes.Length == 0)
                        foreach (var includePath in stringIncludes)
                            query = query.Include(includePath);

                if (includes != null)
                    foreach (var includeExpression in includes)
                        query = query.Include(includeExpression);


                if (include != null)
                    query = query.Include(include);

                // The ordering is applied before the filter. FirstOrDefaultAsync adds the
                // predicate itself, so the printed SQL adds Where explicitly to match what runs.
                if (order != null)
                {
                    if (sort == OrderSort.Ascending)
                        query = query.OrderBy(order);
                    else
                        query = query.OrderByDescending(order);
                }
                if (_printSql)
                {
                    var sql = query.Where(expression).ToQueryString();
                    System.Console.WriteLine("First------- \n " + sql);
                }

                var result = await query.FirstOrDefaultAsync(expression);
                // No match is reported as NotFound with an empty message rather than as Error, so
                // callers can tell "absent" apart from "failed".
                return result != null ? await GenericResponseGenerator<T>.Ok(result) : await GenericResponseGenerator<T>.NotFound("");
            }
            catch (Exception exception)
            {
                // Only the outer exception message is kept here, not the inner one.
                return await GenericResponseGenerator<T>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Builds the page for a table grid: filter, order, count, then a 1-based page. It returns
        /// the rows and the number of the last page.
        /// </summary>
        public async Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size,
            Expression<Func<T, bool>> expression, Expression<Func<T, object>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                // The count runs synchronously on the filtered and ordered query, before Skip and
                // Take, so it reflects every matching row.
                var totalRow = query.Count();
                // For example, 25 rows with size 10 give a last page of 3. Zero rows give 0.
                var lastPage = (int)Math.Ceiling(totalRow / (float)size);
                // There is no end-of-data check here. A page past the end just returns an empty
                // row list with the same lastPage.
                query = query.Skip((page - 1) * size);
                query = query.Take(size);
                if (_printSql)
                {
                    var sql = query.Select(select).ToQueryString();
                    System.Console.WriteLine("Tabulator------- \n " + sql);
                }

                return await GenericResponseGenerator<TR>.Tabulator(
                    await query.Select(select).ToListAsync(), lastPage);
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<TR>.TabulatorError(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Same as the filtered Tabulator but over the whole table: order, count all rows, then
        /// take the requested 1-based page.
        /// </summary>
        public async Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size,
            Expression<Func<T, object>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                // The ordering does not change the count. The count runs synchronously, as in the
                // filtered overload.
                var totalRow = query.Count();
                var lastPage = (int)Math.Ceiling(totalRow / (float)size);
                query = query.Skip((page - 1) * size);
                query = query.Take(size);
                if (_printSql)
                {
                    var sql = query.Select(select).ToQueryString();
                    System.Console.WriteLine("Tabulator------- \n " + sql);
                }

                return await GenericResponseGenerator<TR>.Tabulator(
                    await query.Select(select).ToListAsync(),
                    lastPage);
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<TR>.TabulatorError(exception.InnerException == null
                    ? exception.Message
                    : exception.InnerException?.Message);
            }
        }

        /// <summary>
        /// Counts the rows that match the optional filter, or all rows when it is null.
        /// </summary>
        public async Task<GenericResponseDto<long>> Count(Expression<Func<T, bool>>? expression = null)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                if (expression != null)
                    query = query.Where(expression);
                if (_printSql)
                {
                    var sql = query.ToQueryString();
                    System.Console.WriteLine("Count------- \n " + sql);
                }
                // CountAsync returns an int, which is widened to the long in the response.
                return await GenericResponseGenerator<long>.Ok(await query.CountAsync());
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<long>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Evaluates the maximum of entityExpression over the filtered rows in one database query.
        /// The printed SQL shows only the filtered selection, not the aggregate.
        /// </summary>
        public async Task<GenericResponseDto<TR>> Max<TR>(Expression<Func<T, TR>> entityExpression,
            Expression<Func<T, bool>>? expression = null)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                if (expression != null) query = query.Where(expression);
                if (_printSql)
                {
                    var sql = query.ToQueryString();
                    System.Console.WriteLine("Max------- \n " + sql);
                }
                // Runs synchronously. For a non-nullable TR, an empty set makes Max throw, which
                // is returned as an Error response; a nullable TR gives null instead.
                return await GenericResponseGenerator<TR>.Ok(query.Max(entityExpression));
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<TR>.Error(exception.Message);
            }
        }

        /// <summary>
        /// Mirror of Max, using the minimum of entityExpression over the optionally filtered rows.
        /// </summary>
        public async Task<GenericResponseDto<TR>> Min<TR>(Expression<Func<T, TR>> entityExpression,
            Expression<Func<T, bool>>? expression = null)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                if (expression != null)
                    query = query.Where(expression);
                if (_printSql)
                {
                    var sql = query.ToQueryString();
                    System.Console.WriteLine("Min------- \n " + sql);
                }
                // Same empty-set behaviour as Max: a non-nullable TR throws into the catch, and a
                // nullable TR gives null.
                return await GenericResponseGenerator<TR>.Ok(query.Min(entityExpression));
            }
            catch (Exception exception)
            {
                return await GenericResponseGenerator<TR>.Error(exception.Message);
            }
        }
        
        /// <summary>
        /// Turns console SQL output on or off for every later query and bulk call on this instance.
        /// </summary>
        public void PrintSql(bool print)
        {
            _printSql = print;
        }
        /// <summary>
        /// Every tracked-entity write goes through here. SaveChangesAsync saves every pending
        /// change in the shared context, not only the entities passed to the current call.
        /// </summary>
        private async Task SaveAsync()
        {
            await Context.SaveChangesAsync();
        }

        /// <summary>
        /// Runs a raw non-query command on the context's own connection. It is used only by
        /// TruncateTable, whose success depends on the ResponseStatusCode this method returns.
        /// </summary>
        private async Task<GenericResponseDto<int>> ExecuteNonQueryAsync(string query)
        {
            try
            {
                using var command = Context.Database.GetDbConnection().CreateCommand();
                command.CommandText = query;
                command.CommandType = CommandType.Text;

                // A command created from GetDbConnection does not open the connection itself.
                // Opening it through Database lets EF close it below, unless it was already open.
                await Context.Database.OpenConnectionAsync();

                return await GenericResponseGenerator<int>.Ok(await command.ExecuteNonQueryAsync());
            }
            catch (Exception exception)
            {
                // Exceptions become an Error response with the message, and the finally block
                // still runs, so the connection is released on both paths.
                return await GenericResponseGenerator<int>.Error(exception.Message);
            }
            finally
            {
                await Context.Database.CloseConnectionAsync();
            }
        }
    }
}
