/*
 * Checks the bulk insert, update and delete paths of the service. These build SQL text from the
 * entity's mapped columns, run it, and return the affected row count in ResponseData. Each test
 * reads results back through Fresh(), a new context, so assertions see stored rows rather than
 * instances tracked by Context. The cases cover the exact SQL shapes, quotes and wildcards, an
 * entity without [Key], a Guid key and nullable column under a comma-decimal culture, a caller-set
 * key, provider errors and truncation.
 */
using System.Globalization;
using Lambda.DbTools.Models;
using Xunit;

namespace Lambda.DbTools.Tests;

public class BulkTests : DbTest
{
    [Fact]
    public async Task BulkInsertUpdateDeleteThroughGeneratedSql()
    {
        // Persons assigns birth years by position, so a, b and c get 1990, 1991 and 1992.
        Assert.Equal(3, (await People.BulkInsert(Persons("a", "b", "c"))).ResponseData);
        var stored = Fresh().People.OrderBy(p => p.Id).ToList();
        Assert.Equal(["a", "b", "c"], stored.Select(p => p.Name));
        Assert.Equal([1990, 1991, 1992], stored.Select(p => p.BirthYear));

        stored[0].Name = "x";
        stored[1].BirthYear = 2000;
        // Only the first two stored rows are sent, so the count is 2 and row c keeps its values.
        Assert.Equal(2, (await People.BulkUpdate(stored.Take(2).ToList())).ResponseData);
        var updated = Fresh().People.OrderBy(p => p.Id).ToList();
        Assert.Equal(["x", "b", "c"], updated.Select(p => p.Name));
        Assert.Equal(2000, updated[1].BirthYear);

        // stored[0] still holds the earlier name change, but it matches by key, as the DELETE
        // shape below shows with WHERE id IN.
        Assert.Equal(2, (await People.BulkDelete([stored[0], stored[2]])).ResponseData);
        Assert.Equal("b", Fresh().People.Single().Name);
    }

    [Fact]
    public void BulkQueriesAreBuiltWithoutRunning()
    {
        var people = new List<Person> { new() { Id = 7, Name = "ann", BirthYear = 1990, TeamId = 3 } };
        // The identity key is left out of the column list, and the Team navigation is not a
        // column. The whitespace is compared exactly, so any change in spacing breaks this
        // assertion.
        Assert.Equal("INSERT INTO people (name,birth_year,team_id) VALUES  ( 'ann' , 1990 , 3 ) ;", People.BulkInsertQuery(people));
        // Every non-key column is set, and the key goes in WHERE; each entity yields one statement
        // ending in CRLF.
        Assert.Equal("UPDATE  people SET    name = 'ann' , birth_year = 1990 , team_id = 3  WHERE id = 7;\r\n", People.BulkUpdateQuery(people));
        Assert.Equal("DELETE FROM people WHERE id IN (7)", People.BulkDeleteQuery(people));
        // Building the three strings ran nothing, so the table is still empty.
        Assert.Empty(Fresh().People);
    }

    [Fact]
    public async Task BulkWritesKeepSpecialCharacters()
    {
        // The verbatim string holds a single quote, a double quote, a backslash, braces, and the
        // wildcards _ and %, and all must come back unchanged.
        const string text = @"a_b%c'd""e\f{g}";
        await People.BulkInsert(Persons(text));
        var stored = Fresh().People.Single();
        Assert.Equal(text, stored.Name);

        // Appending _ and % checks that the update path also stores wildcard characters literally.
        stored.Name = text + "_%";
        await People.BulkUpdate([stored]);
        Assert.Equal(text + "_%", Fresh().People.Single().Name);
    }

    [Fact]
    public async Task EntityWithoutKeyAttribute()
    {
        var notes = new List<Note> { new() { Id = 1, Text = "a_1" }, new() { Id = 2, Text = "b" }, new() { Id = 3 } };
        Assert.Equal(3, (await Notes.BulkInsert(notes)).ResponseData);

        // Note has no [Key], so the bulk update has no column to match on and the test expects
        // Error status.
        Assert.Equal(ResponseStatusCode.Error, (await Notes.BulkUpdate(notes)).ResponseStatusCode);

        // Deleted by all its columns, a null one included: a row whose text differs is kept.
        var result = await Notes.BulkDelete([notes[0], new Note { Id = 2, Text = "other" }, notes[2]]);
        // The two rows deleted are notes 1 and 3.
        Assert.Equal(2, result.ResponseData);
        Assert.Equal("b", Fresh().Notes.Single().Text);
    }

    [Fact]
    public async Task BulkWritesGuidKeysNullableValuesAndSkipsNotMapped()
    {
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = ",";
        // With a comma as decimal separator, 1.5m must still be stored as 1.5, so the generated
        // SQL cannot use current-culture number text.
        CultureInfo.CurrentCulture = culture;
        var items = new Service<Item>(new Repository<Item>(Context));
        var soldAt = new DateTime(2024, 5, 6, 7, 8, 9);

        // Both keys are left unset: each row gets a new Guid.
        var inserted = await items.BulkInsert([new() { Price = 1.5m, SoldAt = soldAt, Draft = Guid.NewGuid() }, new() { Price = 2 }]);
        Assert.Equal(2, inserted.ResponseData);
        var stored = Fresh().Items.OrderBy(i => i.Price).ToList();
        Assert.Equal([1.5m, 2m], stored.Select(i => i.Price));
        // The second item never set SoldAt, so it reads back as null.
        Assert.Equal([soldAt, null], stored.Select(i => i.SoldAt));

        stored[0].SoldAt = null;
        stored[0].Draft = Guid.NewGuid();
        // The update writes SQL NULL for SoldAt and ignores the changed Draft.
        Assert.Equal(1, (await items.BulkUpdate([stored[0]])).ResponseData);
        Assert.Null(Fresh().Items.Single(i => i.Id == stored[0].Id).SoldAt);
    }

    [Fact]
    public async Task BulkUpdateFindsAKeyTheCallerSets()
    {
        var codes = new Service<Code>(new Repository<Code>(Context));
        await codes.BulkInsert([new() { Name = "a", Uses = 1 }, new() { Name = "b", Uses = 1 }]);
        // Name is the key and the caller supplies it, so the update matches row a without reading
        // it first; b keeps Uses 1.
        Assert.Equal(1, (await codes.BulkUpdate([new() { Name = "a", Uses = 5 }])).ResponseData);
        Assert.Equal([5, 1], Fresh().Codes.OrderBy(c => c.Name).Select(c => c.Uses));
    }

    [Fact]
    public async Task FailingBulkSqlGivesTheProvidersMessage()
    {
        var notes = new List<Note> { new() { Id = 1, Text = "a" } };
        await Notes.BulkInsert(notes);
        var result = await Notes.BulkInsert(notes);
        Assert.Equal(ResponseStatusCode.Error, result.ResponseStatusCode);
        // The second insert reuses Id 1, and the server's duplicate-key text is passed into
        // ErrorMessage.
        Assert.Contains("Duplicate entry '1'", result.ErrorMessage);
    }

    [Fact]
    public async Task TruncateTableEmptiesIt()
    {
        await People.BulkInsert(Persons("a", "b"));
        // On success, TruncateTable returns true in ResponseData.
        Assert.True((await People.TruncateTable()).ResponseData);
        Assert.Empty(Fresh().People);

        // teams is referenced by a foreign key, so the server refuses.
        var teams = await new Service<Team>(new Repository<Team>(Context)).TruncateTable();
        Assert.Equal(ResponseStatusCode.Error, teams.ResponseStatusCode);
        Assert.Contains("foreign key", teams.ErrorMessage);
    }
}
