/*
 * Maps the PlanModule entity to plan_modules, storing one allowed flag for each plan code and
 * module key pair.
 */
using NorlaVia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorlaVia.Infrastructure.Persistence;

public sealed partial class BranotoDbContext
{
    private static void ConfigurePlanModule(EntityTypeBuilder<PlanModule> entity)
    {
        entity.ToTable("plan_modules");
        // The composite key forbids a second row with the same plan code and module key.
        entity.HasKey(x => new { x.PlanCode, x.ModuleKey });
        entity.Property(x => x.PlanCode).HasColumnName("plan_code").HasMaxLength(32);
        entity.Property(x => x.ModuleKey).HasColumnName("module_key").HasMaxLength(64);
        entity.Property(x => x.Allowed).HasColumnName("allowed");
    }
}
