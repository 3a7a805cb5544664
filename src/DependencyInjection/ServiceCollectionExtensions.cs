/*
 * Turns a connection string and a SQLServerSettings into a SQLServerConfiguration, then applies
 * that configuration to a DbContextOptionsBuilder. The environment chooses the production-only
 * timeout and retry, and whether detailed errors and sensitive data logging are on. The audit and
 * soft-delete interceptors are resolved from the service provider, so both must be registered
 * before the options are built.
 */
using Environment = AppEngine.Enums.Environment;
using EntityFramework.Exceptions.SqlServer;
using BELDEREN.Database.SQLServer.Configurations;
using BELDEREN.Database.SQLServer.Settings;
using BELDEREN.Shared.Interceptors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BELDEREN.Database.SQLServer.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static SQLServerConfiguration GetSQLServerConfiguration(string sqlConnection, SQLServerSettings settings)
        {
            // A null connection string or null settings throws ArgumentNullException here, before
            // any parsing.
            ArgumentNullException.ThrowIfNull(sqlConnection);
            ArgumentNullException.ThrowIfNull(settings);

            // Enum.Parse is case-sensitive and throws ArgumentException when settings.Environment
            // names no Environment member, so a value such as "production" fails here.
            return new SQLServerConfiguration
            {
                ConnectionString = sqlConnection,
                MigrationAssembly = settings.MigrationAssembly,
                Environment = Enum.Parse<Environment>(settings.Environment),
                CompatibilityLevel = settings.CompatibilityLevel,
                CommandTimeout = settings.CommandTimeout,
                MaxRetryCount = settings.MaxRetryCount,
                MaxRetryDelay = settings.MaxRetryDelay,
                ErrorNumbersToAdd = settings.ErrorNumbersToAdd
            };
        }

        public static DbContextOptionsBuilder UseSQLServerConfiguration(this DbContextOptionsBuilder optionsBuilder, SQLServerConfiguration configuration, IServiceProvider serviceProvider)
        {
            // GetRequiredService throws InvalidOperationException if either interceptor is not
            // registered in the container.
            optionsBuilder
                .UseSqlServer(configuration.ConnectionString, options =>
                {

                    // The command timeout and retry-on-failure are set only in Production; other
                    // environments keep the provider defaults.
                    if (configuration.Environment == Environment.Production)
                    {
                        options.CommandTimeout(configuration.CommandTimeout);
                        // The null-conditional passes null instead of an array when
                        // ErrorNumbersToAdd is null.
                        options.EnableRetryOnFailure(configuration.MaxRetryCount, configuration.MaxRetryDelay, configuration.ErrorNumbersToAdd?.ToArray());
                    }

                    // An empty value skips the call, so migrations are looked up in the provider's
                    // default assembly.
                    if (configuration.MigrationAssembly != string.Empty)
                        options.MigrationsAssembly(configuration.MigrationAssembly);

                    options.MigrationsHistoryTable("__EFMigrationsHistory");
                    options.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);

                    options.UseCompatibilityLevel(configuration.CompatibilityLevel);
                })
                .AddInterceptors(serviceProvider.GetRequiredService<AuditSaveChangesInterceptor>())
                .AddInterceptors(serviceProvider.GetRequiredService<SoftDeleteInterceptor>())
                .LogTo(Console.WriteLine, LogLevel.Information);

            // An environment not listed here gets neither call, so detailed errors and sensitive
            // data logging stay at the builder defaults.
            switch (configuration.Environment)
            {
                case Environment.Development:
                case Environment.Staging:
                    optionsBuilder.EnableDetailedErrors(true);
                    optionsBuilder.EnableSensitiveDataLogging(true);
                    break;
                case Environment.Production:
                    optionsBuilder.EnableDetailedErrors(false);
                    optionsBuilder.EnableSensitiveDataLogging(false);
                    break;
            }

            // The pending model changes warning is ignored, so a model that differs from the last
            // migration snapshot raises no warning.
            optionsBuilder.ConfigureWarnings(warnings =>
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning)
            );

            // Maps database errors, such as constraint violations, to the typed exceptions of
            // EntityFramework.Exceptions.
            optionsBuilder.UseExceptionProcessor();
            
            // Queries are untracked by default, so changes to loaded entities are saved only after
            // AsTracking, Attach or Update.
            optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);

            return optionsBuilder;
        }
    }
}
