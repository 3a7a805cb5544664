/*
 * Both save hooks, sync and async, run Audit and then defer to the base class without changing the
 * result. One UtcNow is taken per save, so all entries saved together share it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BELDEREN.Shared.Interceptors;

/// <summary>
/// Stamps CreatedAt on added entities and UpdatedAt on modified ones, where the entity has
/// that property.
/// </summary>
public class AuditSaveChangesInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Audit(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Audit(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Audit(DbContext? context)
    {
        if (context == null)
            return;

        var now = DateTime.UtcNow;
        // Entries() runs change detection first, so a plain property assignment such as a rename
        // shows up here as Modified.
        foreach (var entry in context.ChangeTracker.Entries())
        {
            var property = entry.State switch
            {
                EntityState.Added => "CreatedAt",
                EntityState.Modified => "UpdatedAt",
                _ => null
            };
            // FindProperty skips entity types without that property, where entry.Property would
            // throw; deleted and unchanged entries map to null and are left alone.
            if (property != null && entry.Metadata.FindProperty(property) != null)
                entry.Property(property).CurrentValue = now;
        }
    }
}
