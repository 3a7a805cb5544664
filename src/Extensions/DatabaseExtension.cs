using EntityFramework.Exceptions.SqlServer;
using BELDEREN.Database.SQLServer.Configurations;
using BELDEREN.Database.SQLServer.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Environment = AppEngine.Enums.Environment;
namespace BELDEREN.Database.SQLServer.Extensions;

/// <summary>
/// DatabaseExtension
/// </summary>
public static class DatabaseExtension
{
	/// <summary>
	/// Get SQL Server configuration from appsettings.json
	/// </summary>
	/// <param name="builder"></param>
	/// <param name="sqlConnection"></param>
	/// <param name="settings"></param>
	/// <returns>Configurations</returns>
	public static SQLServerConfiguration GetSQLServerConfiguration(
		this WebApplicationBuilder builder,
		string sqlConnection,
		SQLServerSettings settings)
	{
		// The connection name is checked before any lookup, and a null settings object is rejected
		// below, so both fail early with the parameter named.
		if (string.IsNullOrEmpty(sqlConnection))
			throw new ArgumentException("SQL connection name cannot be null or empty.", nameof(sqlConnection));
		ArgumentNullException.ThrowIfNull(settings, nameof(settings));

		// A missing connection string becomes an empty string here rather than failing. Enum.Parse
		// throws when settings.Environment is not an exact Environment member name.
		return new SQLServerConfiguration
		{
			ConnectionString = builder.Configuration.GetConnectionString(sqlConnection) ?? string.Empty,
			MigrationAssembly = settings.MigrationAssembly,
			Environment = Enum.Parse<Environment>(settings.Environment),
			CompatibilityLevel = settings.CompatibilityLevel,
			CommandTimeout = settings.CommandTimeout,
			MaxRetryCount = settings.MaxRetryCount,
			MaxRetryDelay = settings.MaxRetryDelay,
			ErrorNumbersToAdd = settings.ErrorNumbersToAdd
		};
	}

	/// <summary>
	/// Use SQL Server configuration into database context
	/// </summary>
	/// <param name="optionsBuilder"></param>
	/// <param name="configuration"></param>
	/// <returns>DbContextOptionsBuilder</returns>
	public static DbContextOptionsBuilder UseSQLServerConfiguration(
		this DbContextOptionsBuilder optionsBuilder,
		SQLServerConfiguration configuration)
	{
		optionsBuilder.UseSqlServer(configuration.ConnectionString, options =>
		{
			// Configure command timeout and resiliency
			if (configuration.Environment == Environment.Production)
			{
				options.CommandTimeout(configuration.CommandTimeout);
				// Retries run only in Production. ErrorNumbersToAdd adds SQL Server error numbers
				// to the transient set, and null adds none.
				options.EnableRetryOnFailure(
					maxRetryCount: configuration.MaxRetryCount,
					maxRetryDelay: configuration.MaxRetryDelay,
					errorNumbersToAdd: configuration.ErrorNumbersToAdd?.ToArray());
			}

			// Configure migration assembly
			if (configuration.MigrationAssembly != string.Empty)
				options.MigrationsAssembly(configuration.MigrationAssembly);

			// Configure and use __EFMigrationsHistory table as the migration
			//history table for all migrations in the default schema.
			options.MigrationsHistoryTable("__EFMigrationsHistory");

			// Configure query splitting behavior
			options.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);

			// Use compatibility level
			options.UseCompatibilityLevel(configuration.CompatibilityLevel);
		});

		// Log SQL queries to the console
		optionsBuilder.LogTo(Console.WriteLine, Microsoft.Extensions.Logging.LogLevel.Information);

		// Enable detailed errors and sensitive data logging in development
		switch (configuration.Environment)
		{
			// Sensitive data logging puts parameter values into the console log, so it stays
			// limited to Development and Testing.
			case Environment.Development or Environment.Testing:
				optionsBuilder.EnableDetailedErrors();
				optionsBuilder.EnableSensitiveDataLogging();
				break;
		}

		// Suppressing this warning lets the context start even when the model differs from the
		// latest migration snapshot.
		optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

		// Configure exception processing
		optionsBuilder.UseExceptionProcessor();

		// Every query defaults to no tracking, so loaded entities are not change-tracked and
		// SaveChanges will not persist edits to them unless they are attached or the query opts
		// back into tracking.
		optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);

		return optionsBuilder;
	}
}
