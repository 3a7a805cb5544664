/*
 * Bindable settings that GetSQLServerConfiguration copies into a SQLServerConfiguration; each
 * property has a default used when it is not bound.
 */
namespace BELDEREN.Database.SQLServer.Settings
{
    public class SQLServerSettings
    {
        public string MigrationAssembly { get; set; } = string.Empty;
        /// <summary>
        /// Must match an Environment member name exactly, or Enum.Parse throws.
        /// </summary>
        public string Environment { get; set; } = "Development";
        public int CompatibilityLevel { get; set; } = 160;
        public int CommandTimeout { get; set; } = 180;
        public int MaxRetryCount { get; set; } = 5;
        public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(10);
        public IEnumerable<int> ErrorNumbersToAdd { get; set; } = [];
    }
}
