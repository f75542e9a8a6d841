/*
 * Pairs a Role string with a ModuleKey and an Allowed flag.
 */
namespace NorlaVia.Domain.Entities;

public sealed class RoleModule
{
    public required string Role { get; set; }
    public required string ModuleKey { get; set; }
    public bool Allowed { get; set; }
}
