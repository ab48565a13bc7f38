// A short example of Lambda.DbTools: one entity with its repository and service, run against the
// MariaDB that scripts/setup-db.sh readies (or the one DBTOOLS_CONNECTION names).
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Lambda.DbTools.Models.Enum;
using Lambda.DbTools.Repositories.Base;
using Lambda.DbTools.Services.Base;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

// The DBTOOLS_CONNECTION variable wins when set; otherwise the local default is used.
var connection = Environment.GetEnvironmentVariable("DBTOOLS_CONNECTION")
    ?? "Server=127.0.0.1;Port=3306;Database=dbtools;User=dbtools;Password=dbtools";
await using var context = new ShopContext(connection);
// This creates the database and products table from the model when they are missing; the calls
// below need them.
await context.Database.EnsureCreatedAsync();

var products = new ProductService(new ProductRepository(context));
// Each response is printed through its ToString.
Console.WriteLine(await products.Create(new Product { Name = "kettle", UnitPrice = 25 }));
Console.WriteLine(await products.BulkInsert([
    new Product { Name = "cup", UnitPrice = 4 },
    new Product { Name = "teapot", UnitPrice = 18 },
    new Product { Name = "spoon", UnitPrice = 2 }
]));
// Names are ordered by UnitPrice, so page 1 of size 2 holds the two cheapest products, with paging
// information attached.
Console.WriteLine(await products.Where(p => p.Name, order: p => p.UnitPrice, page: 1, size: 2));
Console.WriteLine(await products.Count());
Console.WriteLine(JsonConvert.SerializeObject(
    await products.Tabulator(p => new { p.Name, p.UnitPrice }, 1, 2, p => p.Name, OrderSort.Ascending)));

var queries = new QueryService(new QueryRepository<ShopContext>(context));
// The raw SQL uses unit_price, the name from the Column attribute, not the property name.
Console.WriteLine(await queries.ExecuteScalarAsync("SELECT COUNT(*) FROM products WHERE unit_price < 10"));

[Table("products")]
public class Product
{
    /// <summary>
    /// The database assigns Id on insert.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    public string Name { get; set; }
    [Column("unit_price")]
    public int UnitPrice { get; set; }
}

public class ShopContext(string connection) : DbContext
{
    public DbSet<Product> Products { get; set; }

    /// <summary>
    /// AutoDetect connects to the server to read its version when the context is configured.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseMySql(connection, ServerVersion.AutoDetect(connection));
}

public class ProductRepository(ShopContext context) : RepositoryBase<ShopContext, Product>(context);

public class ProductService(ProductRepository repository) : ServiceBase<Product>(repository);
