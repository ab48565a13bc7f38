/*
 * Runs raw SQL through QueryService over a QueryRepository bound to the test context. It tries a
 * non-query insert that returns its affected row count, a query whose rows are mapped by a reader
 * callback, and a scalar. Each call is then repeated against a table that does not exist, and the
 * test expects Error status instead of an exception.
 */
using Lambda.DbTools.Models;
using Lambda.DbTools.Repositories.Base;
using Lambda.DbTools.Services.Base;
using Xunit;

namespace Lambda.DbTools.Tests;

public class RawSqlTests : DbTest
{
    [Fact]
    public async Task QueryServiceRunsRawSql()
    {
        var sql = new QueryService(new QueryRepository<PeopleContext>(Context));

        var inserted = await sql.ExecuteNonQueryAsync("INSERT INTO people (name, birth_year) VALUES ('a', 1990), ('b', 2000)");
        Assert.Equal(2, inserted.ResponseData);

        var rows = await sql.RawSqlQuery("SELECT name, birth_year FROM people ORDER BY name",
            r => $"{r.GetString(0)}:{r.GetInt32(1)}");
        Assert.Equal(["a:1990", "b:2000"], rows.ResponseData);

        // ExecuteScalarAsync returns an untyped value, so it is converted before comparing.
        Assert.Equal(2000, Convert.ToInt32((await sql.ExecuteScalarAsync("SELECT MAX(birth_year) FROM people")).ResponseData));

        var failed = await sql.RawSqlQuery("SELECT * FROM nowhere", r => r.GetString(0));
        Assert.Equal(ResponseStatusCode.Error, failed.ResponseStatusCode);
        Assert.Contains("nowhere' doesn't exist", failed.ErrorMessage);
        Assert.Equal(ResponseStatusCode.Error, (await sql.ExecuteNonQueryAsync("DELETE FROM nowhere")).ResponseStatusCode);
        Assert.Equal(ResponseStatusCode.Error, (await sql.ExecuteScalarAsync("SELECT * FROM nowhere")).ResponseStatusCode);
    }
}
