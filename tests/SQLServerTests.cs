using BELDEREN.Database.SQLServer.Configurations;
using BELDEREN.Database.SQLServer.DependencyInjection;
using BELDEREN.Database.SQLServer.Extensions;
using BELDEREN.Database.SQLServer.Settings;
using BELDEREN.Shared.Interceptors;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;
using Xunit;

namespace BELDEREN.Database.SQLServer.Tests;

public class Item
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}

public class Note
{
    public int Id { get; set; }
}

public class TestContext(DbContextOptions<TestContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
    public DbSet<Note> Notes => Set<Note>();
}

public class SQLServerTests
{
    /// <summary>
    /// Assertions use StartsWith, so the configuration may append keys after these two and still
    /// pass.
    /// </summary>
    private const string Connection = "Data Source=localhost;Initial Catalog=Tests";

    // Joined as a program joins them, with the SQL Server stand-in added last.
    private static TestContext Context(SQLServerConfiguration configuration, bool withInterceptors = true)
    {
        // Each call builds its own provider, so interceptor singletons are not shared between
        // contexts; only the overload taking the provider gets the two interceptors into the
        // options.
        return new ServiceCollection()
            .AddSingleton<AuditSaveChangesInterceptor>()
            .AddSingleton<SoftDeleteInterceptor>()
            .AddDbContext<TestContext>((provider, options) => (withInterceptors
                ? options.UseSQLServerConfiguration(configuration, provider)
                : options.UseSQLServerConfiguration(configuration)).AddInterceptors(new SqlServerStandInInterceptor()))
            .BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<TestContext>();
    }

    /// <summary>
    /// Only Environment is set, so every other setting keeps its default.
    /// </summary>
    private static TestContext Context(string environment, bool withInterceptors = true)
        => Context(ServiceCollectionExtensions.GetSQLServerConfiguration(Connection, new SQLServerSettings { Environment = environment }), withInterceptors);

    /// <summary>
    /// CoreOptionsExtension carries the interceptors, the logger and the detailed-error and
    /// sensitive-logging flags checked below.
    /// </summary>
    private static CoreOptionsExtension Core(DbContext context) => context.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()!;

    /// <summary>
    /// Extract reads the provider's relational options, such as the migrations assembly, the
    /// history table and query splitting.
    /// </summary>
    private static RelationalOptionsExtension Relational(DbContext context) => RelationalOptionsExtension.Extract(context.GetService<IDbContextOptions>());

    [Fact]
    public void BoundProductionSettingsAndAConnectionStringReachTheContext()
    {
        // The binder converts the string 42 into the int CommandTimeout, which the test expects to
        // win over the 180-second Production default.
        var settings = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["S:Environment"] = "Production",
                ["S:MigrationAssembly"] = "Tests.Migrations",
                ["S:CommandTimeout"] = "42"
            })
            .Build().GetSection("S").Get<SQLServerSettings>()!;
        using var context = Context(ServiceCollectionExtensions.GetSQLServerConfiguration(Connection, settings));

        Assert.StartsWith(Connection, context.Database.GetConnectionString());
        Assert.Equal(42, context.Database.GetCommandTimeout());
        Assert.Equal("Tests.Migrations", Relational(context).MigrationsAssembly);
        // EF's default history table name is expected, as no other name is bound here.
        Assert.Equal("__EFMigrationsHistory", Relational(context).MigrationsHistoryTableName);
        Assert.Equal(QuerySplittingBehavior.SplitQuery, Relational(context).QuerySplittingBehavior);
        // GREATEST needs compatibility level 160, the settings' default; EF's own is lower.
        Assert.Contains("GREATEST", context.Items.Where(i => Math.Max(i.Id, 5) > 6).ToQueryString());
        // Tracking is expected to be off although the bound settings never mention it.
        Assert.Equal(QueryTrackingBehavior.NoTracking, context.ChangeTracker.QueryTrackingBehavior);
        Assert.NotNull(Core(context).DbContextLogger);
        var interceptors = Core(context).Interceptors!;
        Assert.Contains(interceptors, i => i is AuditSaveChangesInterceptor);
        Assert.Contains(interceptors, i => i is SoftDeleteInterceptor);
        // The processor's interceptor class is internal, so it is recognised by namespace.
        Assert.Contains(interceptors, i => i.GetType().Namespace == "EntityFramework.Exceptions.SqlServer");
    }

    [Fact]
    public void ConfigurationFromAppSettingsReachesTheContextWithoutInterceptors()
    {
        var builder = WebApplication.CreateBuilder();
        // Sets the connection string the configuration looks up under the name Default.
        builder.Configuration["ConnectionStrings:Default"] = Connection;
        using var context = Context(builder.GetSQLServerConfiguration("Default", new SQLServerSettings()), withInterceptors: false);

        Assert.StartsWith(Connection, context.Database.GetConnectionString());
        Assert.Equal(QueryTrackingBehavior.NoTracking, context.ChangeTracker.QueryTrackingBehavior);
        // No migrations assembly is expected when the settings leave it unset.
        Assert.Null(Relational(context).MigrationsAssembly);
        var interceptors = Core(context).Interceptors!;
        Assert.DoesNotContain(interceptors, i => i is AuditSaveChangesInterceptor or SoftDeleteInterceptor);
        Assert.Contains(interceptors, i => i.GetType().Namespace == "EntityFramework.Exceptions.SqlServer");

        // A name with no connection string is expected to give an empty or null one, not an
        // exception.
        using var missing = Context(builder.GetSQLServerConfiguration("Missing", new SQLServerSettings()), withInterceptors: false);
        Assert.True(string.IsNullOrEmpty(missing.Database.GetConnectionString()));
    }

    /// <summary>
    /// Production expects a 180-second timeout and the SQL Server retrying strategy, other
    /// environments a null timeout and no retrying strategy; enabled is the expected state of
    /// detailed errors and sensitive data logging, checked with and without interceptors.
    /// </summary>
    [Theory]
    [InlineData(true, "Development", true)]
    [InlineData(true, "Staging", true)]
    [InlineData(true, "Testing", false)]
    [InlineData(true, "Production", false)]
    [InlineData(false, "Development", true)]
    [InlineData(false, "Production", false)]
    [InlineData(false, "Testing", true)]
    [InlineData(false, "Staging", false)]
    public void EachEnvironmentSetsTimeoutRetriesAndLogging(bool withInterceptors, string environment, bool enabled)
    {
        using var context = Context(environment, withInterceptors);
        var production = environment == "Production";

        Assert.Equal(production ? 180 : null, context.Database.GetCommandTimeout());
        Assert.Equal(production, context.Database.CreateExecutionStrategy() is SqlServerRetryingExecutionStrategy);

        Assert.Equal(enabled, Core(context).DetailedErrorsEnabled);
        Assert.Equal(enabled, Core(context).IsSensitiveDataLoggingEnabled);
    }

    [Fact]
    public void InvalidArgumentsThrow()
    {
        var settings = new SQLServerSettings();
        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.GetSQLServerConfiguration(null!, settings));
        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.GetSQLServerConfiguration(Connection, null!));
        // A lower-case name is expected to throw, so environment names are matched
        // case-sensitively.
        Assert.Throws<ArgumentException>(() => Context("production"));

        var builder = WebApplication.CreateBuilder();
        // An empty connection-string name throws ArgumentException, null settings
        // ArgumentNullException, and a name that is no Environment member, such as Live,
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => builder.GetSQLServerConfiguration(string.Empty, settings));
        Assert.Throws<ArgumentNullException>(() => builder.GetSQLServerConfiguration("Default", null!));
        Assert.Throws<ArgumentException>(() => builder.GetSQLServerConfiguration("Default", new SQLServerSettings { Environment = "Live" }));
    }

    [Fact]
    public async Task SavesStampTheirTimeAndMarkRemovedItemsDeleted()
    {
        using var context = Context("Development");
        var before = DateTime.UtcNow;
        var item = new Item { Name = "First" };
        context.Add(item);
        context.SaveChanges();
        Assert.NotEqual(0, item.Id);
        Assert.InRange(item.CreatedAt, before, DateTime.UtcNow);
        Assert.Equal(DateTimeKind.Utc, item.CreatedAt.Kind);
        // Only CreatedAt is stamped on insert.
        Assert.Null(item.UpdatedAt);

        item.Name = "Changed";
        await context.SaveChangesAsync();
        // The rename goes through the async hook and stamps UpdatedAt no earlier than CreatedAt.
        Assert.InRange(item.UpdatedAt!.Value, item.CreatedAt, DateTime.UtcNow);

        context.Remove(item);
        await context.SaveChangesAsync();
        Assert.True(item.IsDeleted);
        // The removal was saved as an update, so the item stays tracked as Unchanged rather than
        // becoming Detached.
        Assert.Equal(EntityState.Unchanged, context.Entry(item).State);

        var note = new Note();
        context.Add(note);
        context.SaveChanges();
        context.Remove(note);
        context.SaveChanges();
        // Note lacks IsDeleted, so its removal is a real delete and the entity leaves the tracker.
        Assert.Equal(EntityState.Detached, context.Entry(note).State);
    }
}
