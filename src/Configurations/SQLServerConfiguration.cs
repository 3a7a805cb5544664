/*
 * Holds the resolved SQL Server options that UseSQLServerConfiguration reads when it configures a
 * DbContext, with the environment already converted from its settings string into the enum.
 */
using Environment = AppEngine.Enums.Environment;

namespace BELDEREN.Database.SQLServer.Configurations
{
    public class SQLServerConfiguration
    {
        /// <summary>
        /// Code outside this assembly cannot create an instance; the shown code builds it in
        /// GetSQLServerConfiguration.
        /// </summary>
        internal SQLServerConfiguration()
        {
        }

        internal string ConnectionString { get; set; } = string.Empty;
        internal string MigrationAssembly { get; set; } = string.Empty;
        internal Environment Environment { get; set; }
        internal int CompatibilityLevel { get; set; }
        internal int CommandTimeout { get; set; }
        internal int MaxRetryCount { get; set; }
        internal TimeSpan MaxRetryDelay { get; set; }
        internal IEnumerable<int> ErrorNumbersToAdd { get; set; } = [];
    }
}
