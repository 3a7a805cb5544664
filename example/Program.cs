using BELDEREN.Database.SQLServer.DependencyInjection;
using BELDEREN.Database.SQLServer.Extensions;
using BELDEREN.Database.SQLServer.Settings;
using BELDEREN.Shared.Interceptors;
using Microsoft.EntityFrameworkCore;
using SqlServerStandIn;

var builder = WebApplication.CreateBuilder(args);

var settings = builder.Configuration.GetSection(nameof(SQLServerSettings)).Get<SQLServerSettings>() ?? new();
var configuration = builder.GetSQLServerConfiguration("Default", settings);

builder.Services.AddSingleton<AuditSaveChangesInterceptor>();
builder.Services.AddSingleton<SoftDeleteInterceptor>();
// Passing serviceProvider lets the configuration pull in the two interceptors registered above;
// the tests expect them to be missing without it.
builder.Services.AddDbContext<ExampleContext>((serviceProvider, options) => options
    .UseSQLServerConfiguration(configuration, serviceProvider)
    .AddInterceptors(new SqlServerStandInInterceptor()));

var app = builder.Build();

// AddDbContext registers the context as scoped, hence the scope.
using var scope = app.Services.CreateScope();
var context = scope.ServiceProvider.GetRequiredService<ExampleContext>();

void Print(string what, Item item) =>
    Console.WriteLine($"{what}: Id {item.Id}, Name {item.Name}, CreatedAt {item.CreatedAt:O}, UpdatedAt {item.UpdatedAt:O}, IsDeleted {item.IsDeleted}");

var first = new Item { Name = "First" };
context.Add(first);
context.SaveChanges();
Print("Added", first);

var second = new Item { Name = "Second" };
context.Add(second);
context.SaveChanges();
Print("Added", second);

first.Name = "First, changed";
context.SaveChanges();
Print("Changed", first);

context.Remove(second);
context.SaveChanges();
Print("Removed", second);

public class Item
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}

public class ExampleContext(DbContextOptions<ExampleContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}
