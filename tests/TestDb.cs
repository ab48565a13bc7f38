/*
 * Defines the test model and the shared fixture. The entities cover identity keys, a navigation
 * with its foreign key, a class without [Key], a Guid key with a nullable and a [NotMapped]
 * column, and a caller-set string key. PeopleContext targets a database whose name is suffixed
 * with its argument. DbTest drops and recreates that database in its constructor, so each test
 * starts with empty tables.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Lambda.DbTools.Repositories.Base;
using Lambda.DbTools.Services.Base;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace Lambda.DbTools.Tests;

[Table("teams")]
public class Team
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    public string Name { get; set; }
}

[Table("people")]
public class Person
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// These mappings give the birth_year and team_id names that the generated bulk SQL is expected
    /// to use.
    /// </summary>
    [Column("birth_year")]
    public int BirthYear { get; set; }
    [Column("team_id")]
    public int? TeamId { get; set; }
    /// <summary>
    /// Team is a navigation, and TeamId is its foreign key by EF convention. This reference to
    /// teams is what makes truncating teams fail.
    /// </summary>
    public Team Team { get; set; }
}

// No [Key]: EF takes Id as its key by convention, the bulk generator sees none.
[Table("notes")]
public class Note
{
    public int Id { get; set; }
    public string Text { get; set; }
}

[Table("items")]
public class Item
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }
    public decimal Price { get; set; }
    [Column("sold_at")]
    public DateTime? SoldAt { get; set; }
    /// <summary>
    /// NotMapped leaves this property without a column, so bulk SQL must skip it.
    /// </summary>
    [NotMapped]
    public Guid Draft { get; set; }
}

// A key that the caller sets, not the database.
[Table("codes")]
public class Code
{
    [Key]
    public string Name { get; set; }
    public int Uses { get; set; }
}

public class PeopleContext(string database) : DbContext
{
    /// <summary>
    /// Static, so it is read once per process, with the same default as the example.
    /// </summary>
    static readonly string Connection = Environment.GetEnvironmentVariable("DBTOOLS_CONNECTION")
        ?? "Server=127.0.0.1;Port=3306;Database=dbtools;User=dbtools;Password=dbtools";

    public DbSet<Team> Teams { get; set; }
    public DbSet<Person> People { get; set; }
    public DbSet<Note> Notes { get; set; }
    public DbSet<Item> Items { get; set; }
    public DbSet<Code> Codes { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        var builder = new MySqlConnectionStringBuilder(Connection);
        // The suffix yields, for example, dbtools_bulktests for BulkTests, or dbtools_missing, a
        // database that is never created.
        builder.Database += "_" + database;
        // The server version is detected with the unsuffixed connection string.
        options.UseMySql(builder.ConnectionString, ServerVersion.AutoDetect(Connection));
    }
}

public class Repository<T>(PeopleContext context) : RepositoryBase<PeopleContext, T>(context) where T : class;

public class Service<T>(IRepositoryBase<T> repository) : ServiceBase<T>(repository) where T : class;

/// <summary>
/// Each test class gets a database of its own, made anew for every test, so classes can run in
/// parallel.
/// </summary>
public abstract class DbTest
{
    /// <summary>
    /// People and Notes share this one context; tests read results through Fresh() to bypass what
    /// it tracks.
    /// </summary>
    protected readonly PeopleContext Context;
    protected readonly Service<Person> People;
    protected readonly Service<Note> Notes;

    protected DbTest()
    {
        Context = Fresh();
        Context.Database.EnsureDeleted();
        // xUnit builds a new instance per test, so this drop-and-create runs before every test.
        Context.Database.EnsureCreated();
        People = new Service<Person>(new Repository<Person>(Context));
        Notes = new Service<Note>(new Repository<Note>(Context));
    }

    /// <summary>
    /// Each call opens a new context on the same per-class database, sharing no tracked state with
    /// Context.
    /// </summary>
    protected PeopleContext Fresh() => new(GetType().Name.ToLowerInvariant());

    protected static List<Person> Persons(params string[] names) =>
        names.Select((name, i) => new Person { Name = name, BirthYear = 1990 + i }).ToList();
}
