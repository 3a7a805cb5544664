// Stand-in for the package EntityFrameworkCore.Exceptions.SqlServer, which no registry here
// serves: only UseExceptionProcessor, which names the constraint a failed save broke.
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace EntityFramework.Exceptions.SqlServer;

public static class ExceptionProcessorExtensions
{
    public static DbContextOptionsBuilder UseExceptionProcessor(this DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.AddInterceptors(new SqlServerExceptionProcessorInterceptor());
}

internal class SqlServerExceptionProcessorInterceptor : SaveChangesInterceptor
{
    public override void SaveChangesFailed(DbContextErrorEventData eventData) => Process(eventData.Exception);

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Process(eventData.Exception);
        return Task.CompletedTask;
    }

    private static void Process(Exception exception)
    {
        if (exception is not DbUpdateException { InnerException: SqlException sqlException } updateException)
            return;

        var constraint = sqlException.Number switch
        {
            2601 or 2627 => "Unique constraint",
            547 => "Reference constraint",
            515 => "Cannot insert null",
            2628 or 8152 => "Maximum length",
            8115 => "Numeric overflow",
            _ => null
        };
        if (constraint != null)
            throw new DbUpdateException($"{constraint} violation", sqlException, updateException.Entries);
    }
}
