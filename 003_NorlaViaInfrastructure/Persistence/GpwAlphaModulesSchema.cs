/*
 * Makes sure the workspace module list holds an enabled row for the gpw_alpha key. A missing row
 * is inserted with the constants below, and an existing one is re-enabled and has its label reset.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// GPW Alpha module definition for workspace navigation.
/// </summary>
internal static class GpwAlphaModulesSchema
{
    public const string ModuleKey = "gpw_alpha";
    public const string ModuleLabel = "GPW Alpha";
    public const int SortOrder = 35;

    public static async Task EnsureModuleAsync(BranotoDbContext context, CancellationToken cancellationToken = default)
    {
        var existing = await context.Modules.FirstOrDefaultAsync(x => x.ModuleKey == ModuleKey, cancellationToken);
        if (existing is null)
        {
            context.Modules.Add(new ModuleDefinition
            {
                ModuleKey = ModuleKey,
                Label = ModuleLabel,
                SortOrder = SortOrder,
                IsEnabled = true
            });
            await context.SaveChangesAsync(cancellationToken);
            return;
        }

        // On existing rows only IsEnabled and Label are corrected, so a different SortOrder is
        // kept, and a save happens only when something differed.
        var changed = false;
        if (!existing.IsEnabled)
        {
            existing.IsEnabled = true;
            changed = true;
        }

        // The comparison is ordinal, so a case-only difference such as "GPW alpha" also triggers a
        // rewrite.
        if (!string.Equals(existing.Label, ModuleLabel, StringComparison.Ordinal))
        {
            existing.Label = ModuleLabel;
            changed = true;
        }

        if (changed)
        {
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
