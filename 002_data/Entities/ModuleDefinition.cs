/*
 * Holds one module entry with a text ModuleKey, a Label, a SortOrder and an IsEnabled flag.
 */
namespace NorlaVia.Domain.Entities;

public sealed class ModuleDefinition
{
    public required string ModuleKey { get; set; }
    public required string Label { get; set; }
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
}
