/*
 * Covers the single-entity and multiple-entity save methods that go through EF change tracking. It
 * also checks the early return that lets null or empty lists succeed without touching the
 * database, and how a failed save reports the provider's message and detaches the entity so the
 * shared context stays usable.
 */
using Lambda.DbTools.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Lambda.DbTools.Tests;

public class SaveTests : DbTest
{
    [Fact]
    public async Task CreateUpdateDeleteOneEntity()
    {
        var created = await People.Create(new Person { Name = "ann", BirthYear = 1990 });
        Assert.Equal(ResponseStatusCode.Ok, created.ResponseStatusCode);
        // The database identity fills Id on the returned entity.
        Assert.True(created.ResponseData.Id > 0);

        created.ResponseData.Name = "anna";
        // The same instance that Create returned is updated, so its Id is already set.
        var updated = await People.Update(created.ResponseData);
        Assert.Equal(ResponseStatusCode.Ok, updated.ResponseStatusCode);
        Assert.Equal("anna", Fresh().People.Single().Name);

        var deleted = await People.Delete(created.ResponseData);
        Assert.True(deleted.ResponseData);
        Assert.Empty(Fresh().People);
    }

    [Fact]
    public async Task SaveBatchesThroughEf()
    {
        var people = Persons("a", "b", "c");
        // CreateMultiple reports true or false rather than a row count, unlike BulkInsert.
        Assert.True((await People.CreateMultiple(people)).ResponseData);
        Assert.Equal(3, Fresh().People.Count());

        people.ForEach(p => p.Name += "!");
        Assert.True((await People.UpdateMultiple(people)).ResponseData);
        Assert.Equal(["a!", "b!", "c!"], Fresh().People.OrderBy(p => p.Id).Select(p => p.Name).ToList());

        Assert.True((await People.DeleteMultiple([people[0]])).ResponseData);
        // This overload deletes the rows matching a predicate instead of given entities.
        Assert.True((await People.DeleteMultiple(p => p.Name == "b!")).ResponseData);
        Assert.Equal("c!", Fresh().People.Single().Name);
    }

    [Fact]
    public async Task EmptyOrNullListsAreOkWithoutTheDatabase()
    {
        // This context's database was never made, so any query would fail.
        var missing = new Service<Person>(new Repository<Person>(new PeopleContext("missing")));
        // This Error proves the database is unreachable, so each Ok result below came from an
        // early return with no query.
        Assert.Equal(ResponseStatusCode.Error, (await missing.Count()).ResponseStatusCode);

        Assert.True((await missing.CreateMultiple(null)).ResponseData);
        Assert.True((await missing.UpdateMultiple([])).ResponseData);
        Assert.True((await missing.DeleteMultiple(new List<Person>())).ResponseData);
        Assert.Equal(ResponseStatusCode.Ok, (await missing.BulkInsert(null)).ResponseStatusCode);
        Assert.Equal(ResponseStatusCode.Ok, (await missing.BulkUpdate([])).ResponseStatusCode);
        Assert.Equal(ResponseStatusCode.Ok, (await missing.BulkDelete([])).ResponseStatusCode);
        // Without rows there is no SQL at all, just an empty string.
        Assert.Equal("", missing.BulkInsertQuery(null));
    }

    [Fact]
    public async Task FailedSaveGivesTheProvidersMessageAndDetaches()
    {
        var first = (await People.Create(new Person { Name = "ann" })).ResponseData;
        var context = Fresh();
        var people = new Service<Person>(new Repository<Person>(context));
        // On a separate context, the clash reuses the first person's Id, so the insert hits the
        // primary key.
        var clash = new Person { Id = first.Id, Name = "bob" };
        var result = await people.Create(clash);
        Assert.Equal(ResponseStatusCode.Error, result.ResponseStatusCode);
        Assert.Contains("Duplicate entry", result.ErrorMessage);
        // The failed entity is no longer tracked, so the next SaveChanges does not retry it.
        Assert.Equal(EntityState.Detached, context.Entry(clash).State);
        // The next save on the shared context is not dragged down by the failed one.
        Assert.Equal(ResponseStatusCode.Ok, (await people.Create(new Person { Name = "cy" })).ResponseStatusCode);
    }
}
