// Stand-in for SQL Server, which no machine here runs: keeps the connection closed and answers
// each reader command with one int, 1 where it outputs 1 (EF's rows-affected check), else a new key.
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SqlServerStandIn;

public class SqlServerStandInInterceptor : DbConnectionInterceptor, IDbCommandInterceptor
{
    private int _lastKey;

    public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        => InterceptionResult.Suppress();

    public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(InterceptionResult.Suppress());

    public override InterceptionResult ConnectionClosing(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        => InterceptionResult.Suppress();

    public override ValueTask<InterceptionResult> ConnectionClosingAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        => ValueTask.FromResult(InterceptionResult.Suppress());

    public InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
        => InterceptionResult<DbDataReader>.SuppressWithResult(Answer(command));

    public ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(InterceptionResult<DbDataReader>.SuppressWithResult(Answer(command)));

    private DbDataReader Answer(DbCommand command)
    {
        var table = new DataTable();
        table.Columns.Add("Value", typeof(int));
        // Every reader command, queries included, gets this one-column, one-row result, unlike SQL
        // Server, which returns the rows and columns the command selects.
        table.Rows.Add(command.CommandText.Contains("OUTPUT 1") ? 1 : Interlocked.Increment(ref _lastKey));
        return table.CreateDataReader();
    }
}
