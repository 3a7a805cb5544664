/*
 * Both save hooks run SoftDelete before the base class, so the rewritten states are what EF turns
 * into commands.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BELDEREN.Shared.Interceptors;

/// <summary>
/// Turns the deletion of an entity with a bool IsDeleted property into an update that sets it.
/// </summary>
public class SoftDeleteInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        SoftDelete(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        SoftDelete(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void SoftDelete(DbContext? context)
    {
        if (context == null)
            return;

        // ToList snapshots the deleted entries before their State is changed during the loop.
        foreach (var entry in context.ChangeTracker.Entries().Where(e => e.State == EntityState.Deleted).ToList())
        {
            // A missing property gives null and a bool? one gives another type, so both keep their
            // real delete.
            if (entry.Metadata.FindProperty("IsDeleted")?.ClrType != typeof(bool))
                continue;

            // Setting Modified marks every property modified, so the update writes all columns.
            entry.State = EntityState.Modified;
            entry.Property("IsDeleted").CurrentValue = true;
        }
    }
}
