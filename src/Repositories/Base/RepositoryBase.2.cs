/*
 * Gives an entity type T a generic data-access layer over one Entity Framework Core DbContext, and
 * nearly every method catches its own exceptions and wraps the outcome in an Ok, NotFound, Error
 * or Tabulator response from GenericResponseGenerator. Single and list writes go through the
 * change tracker and SaveAsync. The Bulk methods instead hand a SQL string from
 * MySqlBulkQueryGenerator straight to the database. Read methods start from Context.Set<T>() and
 * add includes, a filter, ordering, Take or paging, and an optional projection, all in one query
 * that runs at the final awaited call. All methods share the same Context, so tracked entities and
 * unsaved changes carry over from one call to the next.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lambda.DbTools.Models;
using Lambda.DbTools.Models.Enums;
using Lambda.DbTools.Utils;

#endregion

namespace Lambda.DbTools.Repositories.Base
{
    /// <summary>
    /// Derived repositories supply their DbContext through the constructor and inherit every read
    /// and write operation for their entity type T.
    /// </summary>
    public abstract class RepositoryBase<T> : IRepositoryBase<T> where T : class
    {
        /// <summary>
        /// Shared by all calls on this repository; its change tracker keeps any entity added,
        /// updated or removed until SaveChangesAsync succeeds or the entity is detached.
        /// </summary>
        protected DbContext Context { get; }
        
        protected RepositoryBase(DbContext context)
        {
            Context = context;
        }

        #region Basic CRUD operations
        
        /// <summary>
        /// Marks the entity Added, saves, and returns the tracked entry's entity, which after a
        /// successful save holds any values the database generated, such as identity keys.
        /// </summary>
        public async Task<GenericResponseDto<T>> Create(T entity)
        {
            try
            {
                var result = Context.Set<T>().Add(entity);
                await SaveAsync();
                return await GenericResponseGenerator<T>.Ok(result.Entity);
            }
            catch (Exception e)
            {
                // A failed save leaves the entity tracked as Added; detaching it stops a later
                // SaveAsync on this shared context from trying to insert it again.
                Context.Entry(entity).State = EntityState.Detached;
                // Database errors usually arrive wrapped in an outer exception, so the inner
                // message is preferred when present; only one level is unwrapped.
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                Console.WriteLine("Update Error " + message);
                return await GenericResponseGenerator<T>.Error(message);
            }
        }

        public async Task<GenericResponseDto<T>> Update(T entity)
        {
            try
            {
                // Update starts tracking an untracked entity as Modified, so every mapped property
                // is written, not just the ones that changed.
                var result = Context.Set<T>().Update(entity);
                await SaveAsync();
                return await GenericResponseGenerator<T>.Ok(result.Entity);
            }
            catch (Exception e)
            {
                // Detaching drops the Modified state, so the failed changes are not sent again by
                // the next save on this context.
                Context.Entry(entity).State = EntityState.Detached;
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<T>.Error(message);
            }
        }
        
        /// <summary>
        /// Removes one entity through the change tracker and reports true on success; the entity is
        /// matched by its key, so it needs a key value that exists in the database.
        /// </summary>
        public async Task<GenericResponseDto<bool>> Delete(T entity)
        {
            try
            {
                Context.Set<T>().Remove(entity);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception e)
            {
                // Without detaching, the entity would stay marked Deleted and the next SaveAsync
                // would try the delete again.
                Context.Entry(entity).State = EntityState.Detached;
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<bool>.Error(message);
            }
        }

        /// <summary>
        /// Saves every pending change on the shared context, including changes made outside this
        /// repository's methods. It catches nothing, so the calling methods in this class turn its
        /// exceptions into Error responses.
        /// </summary>
        public async Task SaveAsync()
        {
            await Context.SaveChangesAsync();
        }

        #endregion

        #region Bulk operations

        /// <summary>
        /// Create multiple entities in DB
        /// 
        /// This feature will be uwsing Entity FrOamework for save bulk data in DB, 
        /// you can use it for 100K or below rows for best performance
        /// </summary>
        /// <param name="entities">Entities of type T that will be created in DB</param>
        /// <returns></returns>
        public async Task<GenericResponseDto<bool>> CreateMultiple(List<T> entities)
        {
            try
            {
                // A null or empty list returns Ok(true) without a save, so nothing reaches the
                // database.
                if (entities == null || entities.Count == 0)
                    return await GenericResponseGenerator<bool>.Ok(true);

                // AddRange tracks all entities and one SaveAsync writes them in a single
                // SaveChanges call, which relational providers run in one transaction by default.
                Context.Set<T>().AddRange(entities);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception e)
            {
                // Detaches every entity in the list so none stay tracked as Added after the
                // failure; unlike the single-entity methods, this reports the outer exception's
                // message.
                entities.ForEach(entity => Context.Entry(entity).State = EntityState.Detached);
                return await GenericResponseGenerator<bool>.Error(e.Message);
            }
        }
        
        /// <summary>
        /// Delete multiple entities
        ///
        /// This feature will be using EF for deleting data in DB
        /// </summary>
        /// <param name="entities">List of entities that will be deleted in DB</param>
        /// <returns></returns>
        public async Task<GenericResponseDto<bool>> DeleteMultiple(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0)
                    return await GenericResponseGenerator<bool>.Ok(true);
                
                // All entities are marked Deleted and removed by one SaveAsync; each must carry a
                // key that identifies its row.
                Context.Set<T>().RemoveRange(entities);
                await SaveAsync();
                return await GenericResponseGenerator<bool>.Ok(true);
            }
            catch (Exception e)
            {
                // Clears the Deleted state on every entity so a later save does not retry the
                // removals.
                entities.ForEach(entity => Context.Entry(entity).State = EntityState.Detached);
                return await GenericResponseGenerator<bool>.Error(e.Message);
            }
        }

        /// <summary>
        /// Bulk Insert
        ///
        /// This feature will be using native queries for saving bulk data into database, I suggest using
        /// it for more that 100K rows
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        public async Task<GenericResponseDto<int>> BulkInsert(List<T> entities)
        {
            try
            {
                // Null or empty input reports zero rows affected without building or running any
                // SQL.
                if (entities == null || entities.Count == 0)
                    return await GenericResponseGenerator<int>.Ok(0);
                var generator = new MySqlBulkQueryGenerator<T>();
                // The generator returns one SQL string covering the whole list, and that string is
                // executed as-is.
                var query = generator.InsertQuery(typeof(T), entities);

                // Writes the full SQL text to the console before it runs.
                Console.WriteLine("query ==> " + query);
                
                // Raw SQL bypasses the change tracker. Entities already tracked by Context keep
                // their old state, and rowAffected is the row count the database reports.
                var rowAffected = await Context.Database.ExecuteSqlRawAsync(query);
                return await GenericResponseGenerator<int>.Ok(rowAffected);;
            }
            catch (Exception e)
            {
                // The console gets the outer message, while the response carries the inner one
                // when it exists.
                Console.WriteLine("Bulk Insert Error => " + e.Message);
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<int>.Error(message);
            }
        }
        
        /// <summary>
        /// Bulk Update
        ///
        /// This feature will be using native queries for saving bulk data into database, I suggest using
        /// it for more that 100K rows
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        public async Task<GenericResponseDto<int>> BulkUpdate(List<T> entities)
        {
            try
            {
                // Empty or null input returns a zero row count right away, as in BulkInsert.
                if (entities == null || entities.Count == 0)
                    return await GenericResponseGenerator<int>.Ok(0);
                
                var generator = new MySqlBulkQueryGenerator<T>();
                var query = generator.UpdateQuery(typeof(T), entities);

                // Runs outside the change tracker, so tracked copies of these entities in Context
                // still hold their pre-update values.
                var rowAffected = await Context.Database.ExecuteSqlRawAsync(query);
                return await GenericResponseGenerator<int>.Ok(rowAffected);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<int>.Error(message);
            }
        }
        
        /// <summary>
        /// Deletes through one generated SQL statement rather than the change tracker and returns
        /// the number of rows the database reports as affected.
        /// </summary>
        public async Task<GenericResponseDto<int>> BulkDelete(List<T> entities)
        {
            try
            {
                if (entities == null || entities.Count == 0)
                    return await GenericResponseGenerator<int>.Ok(0);
                
                var generator = new MySqlBulkQueryGenerator<T>();
                var query = generator.DeleteQuery(typeof(T), entities);

                // Rows are removed directly in the database; any tracked instances stay attached
                // to Context with their current state.
                var rowAffected = await Context.Database.ExecuteSqlRawAsync(query);
                return await GenericResponseGenerator<int>.Ok(rowAffected);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<int>.Error(message);
            }
        }

        #endregion

        #region Get Multiple Objects

        /// <summary>
        /// Loads the whole table with the given navigation properties loaded eagerly; with no
        /// includes it is a plain full load of T.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Where(params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                // Each Include adds related data to the same single query and is applied to the
                // entity query before it runs.
                foreach (var include in includes)
                    query = query.Include(include);

                var result = await query.ToListAsync();
                
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }
        
        /// <summary>
        /// The predicate is translated and applied in the database; related entities are not
        /// loaded.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Where(Expression<Func<T, bool>> expression)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                
                var result = await query.ToListAsync();
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<T>>> Where(Expression<Func<T, bool>> expression, params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                foreach (var include in includes)
                    query = query.Include(include);
                
                // Includes are added first and the filter after, but both go into one translated
                // query, so this order does not change which rows match.
                query = query.Where(expression);
                
                var result = await query.ToListAsync();
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }

        /// <summary>
        /// TO lets the key selector return any sortable type. Any sort value other than Ascending
        /// sorts descending.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);

                var result = await query.ToListAsync();
                
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }

        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, OrderSort sort, 
            params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                foreach (var include in includes)
                    query = query.Include(include);

                // Ordering is applied after the includes, and the whole query is still sent as one
                // statement.
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);

                var result = await query.ToListAsync();
                
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, Expression<Func<T, bool>> expression, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                // Filtering before ordering means only matching rows are sorted.
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
            
                var result = await query.ToListAsync();
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }

        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, Expression<Func<T, bool>> expression, OrderSort sort, 
            params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                foreach (var include in includes)
                    query = query.Include(include);

                query = query.Where(expression);
                // The list is the filtered rows in key order, with the included navigations
                // filled.
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                
                var result = await query.ToListAsync();
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }
        
        /// <summary>
        /// Sorting before Take makes the result the first take rows under that order; for example,
        /// take 5 with Descending on a date key returns the five newest rows.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, int take, OrderSort sort = OrderSort.Ascending)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                // Take(0) gives an empty list, and a take larger than the row count returns every
                // row.
                query = query.Take(take);

                var result = await query.ToListAsync();
                
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, int take, OrderSort sort, 
            params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                foreach (var include in includes)
                    query = query.Include(include);
                
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                // Take comes after ordering, so the limit applies to the sorted sequence and not
                // to arbitrary rows.
                query = query.Take(take);

                var result = await query.ToListAsync();
                
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }
        
        /// <summary>
        /// In this overload the filter comes before the order and the limit, so take counts only
        /// matching rows: take 3 over 10 matches returns the first 3 of those 10.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, int take, Expression<Func<T, bool>> expression, OrderSort sort = OrderSort.Ascending)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                query = query.Take(take);
                
                var result = await query.ToListAsync();
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }

        public async Task<GenericResponseDto<List<T>>> Where<TO>(Expression<Func<T, TO>> order, int take, Expression<Func<T, bool>> expression, OrderSort sort,
            params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                foreach (var include in includes)
                    query = query.Include(include);
                
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                // The order of steps is include, filter, sort, then limit, which gives the first
                // take matching entities with their related data.
                query = query.Take(take);
                
                var result = await query.ToListAsync();
                return await GenericResponseGenerator<List<T>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<T>>.Error(message);
            }
        }

        /// <summary>
        /// Projects each row with select, so callers receive TR values instead of tracked T
        /// entities.
        /// </summary>
        public async Task<GenericResponseDto<List<TR>>> WhereSelect<TR>(Expression<Func<T, TR>> select)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                var result = await query.Select(select).ToListAsync();
                
                return await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<TR>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<TR>>> WhereSelect<TR>(Expression<Func<T, TR>> select, Expression<Func<T, bool>> expression)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                // The filter is written against T and applied before Select, so it can test
                // columns that the projection leaves out.
                query = query.Where(expression);
                
                var result = await query.Select(select).ToListAsync();
                return await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<TR>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<TR>>> WhereSelect<TO, TR>(Expression<Func<T, TR>> select, Expression<Func<T, TO>> order, OrderSort sort = OrderSort.Ascending)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                // The sort key is also taken from T before the projection, so it can use columns
                // that are not in TR.
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                
                var result = await query.Select(select).ToListAsync();
                return await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<TR>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<TR>>> WhereSelect<TO, TR>(Expression<Func<T, TR>> select, Expression<Func<T, TO>> order, Expression<Func<T, bool>> expression, OrderSort sort = OrderSort.Ascending)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                
                var result = await query.Select(select).ToListAsync();
                return await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<TR>>.Error(message);
            }
        }
        
        /// <summary>
        /// take defaults to 10 here, unlike the Where overloads, where take must be supplied.
        /// </summary>
        public async Task<GenericResponseDto<List<TR>>> WhereSelect<TO, TR>(Expression<Func<T, TR>> select, Expression<Func<T, TO>> order, int take = 10, OrderSort sort = OrderSort.Ascending)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                query = query.Take(take);
                
                var result = await query.Select(select).ToListAsync();
                return await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<TR>>.Error(message);
            }
        }
        
        public async Task<GenericResponseDto<List<TR>>> WhereSelect<TO, TR>(Expression<Func<T, TR>> select, Expression<Func<T, TO>> order, int take, Expression<Func<T, bool>> expression, OrderSort sort = OrderSort.Ascending)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                // Order of steps: filter, sort, limit, then project, which returns the first take
                // matching rows reshaped as TR.
                query = query.Take(take);
                
                var result = await query.Select(select).ToListAsync();
                return await GenericResponseGenerator<List<TR>>.Ok(result);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<List<TR>>.Error(message);
            }
        }
        
        /// <summary>
        /// Builds one page for a paged table view: filter, sort, count, then skip and take. page is
        /// 1-based, so page 3 with size 10 skips 20 rows and returns rows 21 to 30.
        /// </summary>
        public async Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size, 
            Expression<Func<T, bool>> expression, Expression<Func<T, object>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);

                // Counted after filtering but before Skip and Take, so the total covers every
                // matching row and not just the current page.
                var count = query.Count();
                // Float division keeps the remainder so a partial last page counts: 95 rows at
                // size 10 give 9.5, rounded up to 10 pages, where integer division would give 9.
                var lastPage = (int) Math.Ceiling(count / (float) size);

                // A page beyond lastPage skips past every row and returns an empty list, not an
                // error.
                query = query.Skip((page - 1) * size);
                query = query.Take(size);

                var result = await query.Select(select).ToListAsync();

                return await GenericResponseGenerator<TR>.Tabulator(result, lastPage);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<TR>.TabulatorError(message);
            }
        }
        
        /// <summary>
        /// Same paging as the filtered overload, but over the whole table, so lastPage reflects the
        /// total row count.
        /// </summary>
        public async Task<TabulatorDto<TR>> Tabulator<TR>(Expression<Func<T, TR>> select, int page, int size, 
            Expression<Func<T, object>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);

                var count = query.Count();
                // For example, 40 rows at size 10 give exactly 4.0, so lastPage stays 4 and no
                // empty extra page is counted.
                var lastPage = (int) Math.Ceiling(count / (float) size);

                query = query.Skip((page - 1) * size);
                query = query.Take(size);

                var result = await query.Select(select).ToListAsync();

                return await GenericResponseGenerator<TR>.Tabulator(result, lastPage);
            }
            catch (Exception e)
            {
                var message = e.InnerException == null ? e.Message : e.InnerException?.Message;
                return await GenericResponseGenerator<TR>.TabulatorError(message);
            }
        }
        
        #endregion
        
        #region Get Single Objects, Etc
        /// <summary>
        /// Returns NotFound with an empty message when no row matches, so callers can tell a miss
        /// apart from an Error.
        /// </summary>
        public async Task<GenericResponseDto<T>> First(Expression<Func<T, bool>> expression, params Expression<Func<T, object>>[] includes)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                foreach (var include in includes)
                    query = query.Include(include);
                
                // The predicate goes into FirstOrDefaultAsync, so the database returns at most one
                // row, with the included navigations filled.
                var result = await query.FirstOrDefaultAsync(expression);
                if (result == null) 
                    return await GenericResponseGenerator<T>.NotFound("");
                return await GenericResponseGenerator<T>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<T>.Error(e.Message);
            }
        }

        /// <summary>
        /// Filters on T and then projects, so only the first matching row's projected value is
        /// read.
        /// </summary>
        public async Task<GenericResponseDto<TR>> First<TR>(Expression<Func<T, TR>> select, 
            Expression<Func<T, bool>> expression)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = query.Where(expression);
                
                var result = await query.Select(select).FirstOrDefaultAsync();
                if (result == null)
                    return await GenericResponseGenerator<TR>.NotFound("");
                return await GenericResponseGenerator<TR>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<TR>.Error(e.Message);
            }
        }
        
        /// <summary>
        /// A null predicate skips the filter and counts every row, which gives the same result as
        /// Count().
        /// </summary>
        public async Task<GenericResponseDto<long>> Count(Expression<Func<T, bool>> expression)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();

                if (expression != null)
                {
                    query = query.Where(expression);
                }
                
                // The count is computed in the database; its int result is widened to long for the
                // response.
                var result = await query.CountAsync();
                return await GenericResponseGenerator<long>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<long>.Error(e.Message);
            }
        }
        
        public async Task<GenericResponseDto<long>> Count()
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                
                var result = await query.CountAsync();
                return await GenericResponseGenerator<long>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<long>.Error(e.Message);
            }
        }
        
        /// <summary>
        /// page is 0-based here, unlike Tabulator: size 20 and page 2 skip 40 rows and return rows
        /// 41 to 60.
        /// </summary>
        public async Task<GenericResponseDto<List<T>>> Pageable(Expression<Func<T, bool>> expression, int size, int page)
        {
            try
            {
                var skip = size * page;
                // Pages follow the primary key, so they neither overlap nor miss rows.
                var query = Context.Set<T>().Where(expression);
                // An entity type with no primary key, or one missing from the model, leaves keys
                // null, and the query then stays unordered.
                var keys = Context.Model.FindEntityType(typeof(T))?.FindPrimaryKey()?.Properties;
                if (keys != null)
                {
                    // EF.Property names the key column by string, so the ordering works for any T
                    // without a typed key selector.
                    var ordered = query.OrderBy(e => EF.Property<object>(e, keys[0].Name));
                    // A composite key sorts by each further key column in key order. Each lambda
                    // captures its own loop variable, so every ThenBy uses a different column.
                    foreach (var key in keys.Skip(1))
                        ordered = ordered.ThenBy(e => EF.Property<object>(e, key.Name));
                    query = ordered;
                }
                var result = await query.Skip(skip).Take(size).ToListAsync();
                // Only the requested page number and size are returned; no total count is computed
                // for this response.
                var paging = new PagingDto()
                {
                    CurrentPage = page,
                    PageSize = size,
                };
                return await GenericResponseGenerator<List<T>>.Ok(result, paging);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<List<T>>.Error(e.Message);
            }
        }
        
        /// <summary>
        /// Returns the lowest or highest row by the ordering key across the whole table, or
        /// NotFound when the table is empty.
        /// </summary>
        public async Task<GenericResponseDto<T>> First(Expression<Func<T, object>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                
                var result = await query.FirstOrDefaultAsync();
                if (result == null)
                    return await GenericResponseGenerator<T>.NotFound("");
                return await GenericResponseGenerator<T>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<T>.Error(e.Message);
            }
        }
        
        public async Task<GenericResponseDto<T>> First(Expression<Func<T, bool>> expression, Expression<Func<T, object>> order, OrderSort sort)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                // Ordering is set before FirstOrDefaultAsync applies the predicate, so the result
                // is the first matching row under that order.
                query = sort == OrderSort.Ascending ? query.OrderBy(order) : query.OrderByDescending(order);
                
                var result = await query.FirstOrDefaultAsync(expression);
                if (result == null)
                    return await GenericResponseGenerator<T>.NotFound("");
                return await GenericResponseGenerator<T>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<T>.Error(e.Message);
            }
        }
        
        /// <summary>
        /// Takes the maximum of the selected value over all rows with no filter; any exception
        /// becomes an Error response carrying its message.
        /// </summary>
        public async Task<GenericResponseDto<TR>> Max<TR>(Expression<Func<T, TR>> expression)
        {
            try
            {
                var query = Context.Set<T>().AsQueryable();
                var result = query.Max(expression);
                
                return await GenericResponseGenerator<TR>.Ok(result);
            }
            catch (Exception e)
            {
                return await GenericResponseGenerator<TR>.Error(e.Message);
            }
        }
        #endregion
    }
}
