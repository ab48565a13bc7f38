using Lambda.DbTools.Models;
using Xunit;

namespace Lambda.DbTools.Tests;

public class BulkTests : DbTest
{
    [Fact]
    public async Task BulkInsertUpdateDeleteThroughGeneratedSql()
    {
        Assert.Equal(3, (await People.BulkInsert(Persons("a", "b", "c"))).ResponseData);
        var stored = Fresh().People.OrderBy(p => p.Id).ToList();
        Assert.Equal(["a", "b", "c"], stored.Select(p => p.Name));
        Assert.Equal([1990, 1991, 1992], stored.Select(p => p.BirthYear));

        stored[0].Name = "x";
        stored[1].BirthYear = 2000;
        Assert.Equal(2, (await People.BulkUpdate(stored.Take(2).ToList())).ResponseData);
        var updated = Fresh().People.OrderBy(p => p.Id).ToList();
        Assert.Equal(["x", "b", "c"], updated.Select(p => p.Name));
        Assert.Equal(2000, updated[1].BirthYear);

        Assert.Equal(2, (await People.BulkDelete([stored[0], stored[2]])).ResponseData);
        Assert.Equal("b", Fresh().People.Single().Name);
    }

    [Fact]
    public void BulkQueriesAreBuiltWithoutRunning()
    {
        var people = new List<Person> { new() { Id = 7, Name = "ann", BirthYear = 1990 } };
        Assert.Equal("INSERT INTO people (name,birth_year) VALUES  ( 'ann' , 1990 ) ;", People.BulkInsertQuery(people));
        Assert.Equal("UPDATE  people SET    name = 'ann' , birth_year = 1990  WHERE id = 7;\r\n", People.BulkUpdateQuery(people));
        Assert.Equal("DELETE FROM people WHERE id IN (7)", People.BulkDeleteQuery(people));
        Assert.Empty(Fresh().People);
    }

    [Fact]
    public async Task BulkWritesKeepSpecialCharacters()
    {
        const string text = @"a_b%c'd""e\f{g}";
        await People.BulkInsert(Persons(text));
        var stored = Fresh().People.Single();
        Assert.Equal(text, stored.Name);

        stored.Name = text + "_%";
        await People.BulkUpdate([stored]);
        Assert.Equal(text + "_%", Fresh().People.Single().Name);
    }

    [Fact]
    public async Task EntityWithoutKeyAttribute()
    {
        var notes = new List<Note> { new() { Id = 1, Text = "a_1" }, new() { Id = 2, Text = "b" } };
        Assert.Equal(2, (await Notes.BulkInsert(notes)).ResponseData);

        Assert.Equal(ResponseStatusCode.Error, (await Notes.BulkUpdate(notes)).ResponseStatusCode);

        // Deleted by all its columns: a row whose text differs is kept.
        var result = await Notes.BulkDelete([notes[0], new Note { Id = 2, Text = "other" }]);
        Assert.Equal(1, result.ResponseData);
        Assert.Equal("b", Fresh().Notes.Single().Text);
    }

    [Fact]
    public async Task FailingBulkSqlGivesTheProvidersMessage()
    {
        var notes = new List<Note> { new() { Id = 1, Text = "a" } };
        await Notes.BulkInsert(notes);
        var result = await Notes.BulkInsert(notes);
        Assert.Equal(ResponseStatusCode.Error, result.ResponseStatusCode);
        Assert.Contains("Duplicate entry '1'", result.ErrorMessage);
    }

    [Fact]
    public async Task TruncateTableEmptiesIt()
    {
        await People.BulkInsert(Persons("a", "b"));
        Assert.True((await People.TruncateTable()).ResponseData);
        Assert.Empty(Fresh().People);

        // teams is referenced by a foreign key, so the server refuses.
        var teams = await new Service<Team>(new Repository<Team>(Context)).TruncateTable();
        Assert.Equal(ResponseStatusCode.Error, teams.ResponseStatusCode);
        Assert.Contains("foreign key", teams.ErrorMessage);
    }
}
