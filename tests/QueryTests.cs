/*
 * Exercises the read side of the service: Where with projection, filter, ordering, paging and
 * includes, First, Tabulator, the Count, Max and Min aggregates, SQL echo, and PredicateBuilder
 * composition. The constructor seeds six people and clears the change tracker, and every expected
 * list below is worked out from that seed.
 */
using Lambda.DbTools.Models;
using Lambda.DbTools.Models.Enum;
using Lambda.DbTools.Utils;
using Xunit;

namespace Lambda.DbTools.Tests;

public class QueryTests : DbTest
{
    public QueryTests()
    {
        var team = new Team { Name = "red" };
        // In insert order this gives e 1990, a 1991, d 1992, b 1993 and c 1994.
        Context.People.AddRange(Persons("e", "a", "d", "b", "c"));
        // f shares 1990 with e and is the only person in a team. The team row is saved through the
        // navigation.
        Context.People.Add(new Person { Name = "f", BirthYear = 1990, Team = team });
        Context.SaveChanges();
        // Clearing the tracker means later queries and includes start with no tracked instances
        // from seeding.
        Context.ChangeTracker.Clear();
    }

    [Fact]
    public async Task WhereFiltersOrdersAndPages()
    {
        // The filter keeps a, d, b and c (4 rows). Sorted by name descending they are d, c, b, a;
        // page 2 of size 2 skips two rows, giving b, a. PageCount is 4 / 2 = 2.
        var names = await People.Where(p => p.Name, p => p.BirthYear > 1990, p => p.Name, OrderSort.Descending, 2, 2);
        Assert.Equal(["b", "a"], names.ResponseData);
        Assert.Equivalent(new PagingDto { CurrentPage = 2, PageSize = 2, PageCount = 2, TotalItems = 4 }, names.Paging);

        // Born before 1992 are e, a and f, ordered by name as a, e, f. No page is passed, so
        // Paging stays null.
        var people = await People.Where(p => p.BirthYear < 1992, p => p.Name);
        Assert.Equal(["a", "e", "f"], people.ResponseData.Select(p => p.Name));
        Assert.Null(people.Paging);
    }

    [Fact]
    public async Task WherePagingModes()
    {
        // takeOnly: page is a row offset and no paging is attached.
        var offset = await People.Where(p => p.Name, order: p => p.Name, page: 1, size: 2, takeOnly: true);
        // All names sorted are a to f; skipping 1 and taking 2 gives b, c.
        Assert.Equal(["b", "c"], offset.ResponseData);
        Assert.Null(offset.Paging);

        // Page 4 of size 2 skips 6 rows, which is all six people.
        var past = await People.Where(p => p.Name, order: p => p.Name, page: 4, size: 2);
        Assert.Empty(past.ResponseData);

        // A given totalCount is trusted: the page lies past it, so nothing is read.
        var given = await People.Where(order: p => p.Name, page: 2, size: 2, totalCount: 2);
        // A totalCount of 2 with size 2 makes a single page, so page 2 is empty.
        Assert.Empty(given.ResponseData);
        var counted = await People.Where(order: p => p.Name, page: 2, size: 2, totalCount: 9);
        Assert.Equal(9, counted.Paging.TotalItems);
        // PageCount is 9 / 2 rounded up, which is 5, although only six rows exist.
        Assert.Equal(5, counted.Paging.PageCount);
    }

    [Fact]
    public async Task WhereThenOrder()
    {
        // z is added so that it ties with a on 1991.
        Context.People.Add(new Person { Name = "z", BirthYear = 1991 });
        Context.SaveChanges();
        var names = await People.Where(p => p.Name, p => p.BirthYear <= 1991, p => p.BirthYear, OrderSort.Ascending,
            thenOrder: p => p.Name, thenSort: OrderSort.Descending);
        // Up to 1991 are e, f (1990) and a, z (1991). Sorting by year ascending, then name
        // descending, gives f, e, z, a.
        Assert.Equal(["f", "e", "z", "a"], names.ResponseData);
    }

    [Fact]
    public async Task IncludesLoadNavigations()
    {
        // The navigation is named by string, and Team is loaded for f.
        var byString = await People.Where(expression: p => p.Name == "f", stringIncludes: ["Team"]);
        Assert.Equal("red", byString.ResponseData.Single().Team.Name);

        // A non-empty includes array replaces the string includes, so the bad path is not used.
        var replaced = await People.Where(expression: p => p.Name == "f", stringIncludes: ["Nowhere"], includes: [p => p.Team]);
        Assert.Equal("red", replaced.ResponseData.Single().Team.Name);
        var first = await People.First(p => p.Name == "f", stringIncludes: ["Nowhere"], includes: [p => p.Team]);
        Assert.Equal("red", first.ResponseData.Team.Name);

        // With no includes array the unknown path is applied, and the test expects Error status
        // rather than an exception.
        var bad = await People.Where(expression: p => p.Name == "f", stringIncludes: ["Nowhere"]);
        Assert.Equal(ResponseStatusCode.Error, bad.ResponseStatusCode);
    }

    [Fact]
    public async Task FirstPicksByOrderOrIsNotFound()
    {
        // After 1990 are a, d, b and c; by year descending, c (1994) comes first.
        var oldest = await People.First(p => p.BirthYear > 1990, order: p => p.BirthYear, sort: OrderSort.Descending);
        Assert.Equal("c", oldest.ResponseData.Name);

        var none = await People.First(p => p.Name == "nobody");
        // No match gives NotFound with null data, not Error.
        Assert.Equal(ResponseStatusCode.NotFound, none.ResponseStatusCode);
        Assert.Null(none.ResponseData);
    }

    [Fact]
    public async Task TabulatorPages()
    {
        // Arguments are selector, page, size, filter, order and sort. The filter leaves a, b, c,
        // d, so page 2 of size 2 is c, d, and LastPage is 4 / 2 = 2.
        var filtered = await People.Tabulator(p => p.Name, 2, 2, p => p.BirthYear > 1990, p => p.Name, OrderSort.Ascending);
        Assert.Equal(["c", "d"], filtered.Data);
        Assert.Equal(2, filtered.LastPage);
        Assert.Null(filtered.Error);

        // In this overload there is no filter. The six names descending are f to a; page 1 of size
        // 4 is f, e, d, c, and LastPage is 6 / 4 rounded up, which is 2.
        var all = await People.Tabulator(p => p.Name, 1, 4, p => p.Name, OrderSort.Descending);
        Assert.Equal(["f", "e", "d", "c"], all.Data);
        Assert.Equal(2, all.LastPage);

        // A null filter makes the call fail, and the result takes the error shape: LastPage -1, no
        // data, and a message.
        var failed = await People.Tabulator(p => p.Name, 1, 4, null, p => p.Name, OrderSort.Ascending);
        Assert.Equal(-1, failed.LastPage);
        Assert.Null(failed.Data);
        Assert.NotNull(failed.Error);
    }

    [Fact]
    public async Task Aggregates()
    {
        // The seed has six people; b (1993) and c (1994) are after 1992, Max is 1994, and Min
        // after 1990 is a's 1991.
        Assert.Equal(6, (await People.Count()).ResponseData);
        Assert.Equal(2, (await People.Count(p => p.BirthYear > 1992)).ResponseData);
        Assert.Equal(1994, (await People.Max(p => p.BirthYear)).ResponseData);
        Assert.Equal(1991, (await People.Min(p => p.BirthYear, p => p.BirthYear > 1990)).ResponseData);

        // An aggregate over no rows is expected to give Error status, not a zero value.
        Assert.Equal(ResponseStatusCode.Error, (await People.Max(p => p.BirthYear, p => p.Name == "nobody")).ResponseStatusCode);
        Assert.Equal(ResponseStatusCode.Error, (await People.Min(p => p.BirthYear, p => p.Name == "nobody")).ResponseStatusCode);
    }

    [Fact]
    public async Task PrintSqlEchoesQueriesWhenOn()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured here and restored in finally, so a failed assertion cannot
        // leave later output redirected.
        Console.SetOut(output);
        try
        {
            await People.Count();
            Assert.Equal("", output.ToString());
            People.PrintSql(true);
            await People.Count(p => p.Name == "a");
            People.PrintSql(false);
            await People.Count();
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.StartsWith("Count------- \n SELECT", output.ToString());
        // Only the Count run while echo was on is printed, so exactly one "Count-------" header
        // appears.
        Assert.Single(output.ToString().Split("Count-------")[1..]);
    }

    [Fact]
    public async Task PredicateBuilderComposes()
    {
        // False() is neutral for Or. The two Or terms match a and c (1994), and the And drops c,
        // leaving only a.
        var predicate = PredicateBuilder.False<Person>().Or(p => p.Name == "a").Or(p => p.BirthYear == 1994)
            .And(p => p.Name != "c");
        var names = await People.Where(p => p.Name, predicate, p => p.Name);
        Assert.Equal(["a"], names.ResponseData);

        var both = PredicateBuilder.True<Person>().And(p => p.BirthYear > 1990).And(p => p.Name != "b");
        // After 1990 and not b leaves a, d and c, so the count is 3.
        Assert.Equal(3, (await People.Count(both)).ResponseData);

        // The left operand runs first, so a null guard protects the member access after it.
        var guarded = PredicateBuilder.True<Person>().And(p => p.Team != null).And(p => p.Team.Name == "x");
        Assert.False(guarded.Compile()(new Person()));
        var either = PredicateBuilder.False<Person>().Or(p => p.Team == null).Or(p => p.Team.Name == "x");
        // Here new Person() has a null Team; Team == null is true, so Or stops before reading
        // Team.Name.
        Assert.True(either.Compile()(new Person()));
    }
}
