/*
 * Pairs a PlanCode with a ModuleKey and an Allowed flag.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PlanModule
{
    public required string PlanCode { get; set; }
    public required string ModuleKey { get; set; }
    public bool Allowed { get; set; }
}
