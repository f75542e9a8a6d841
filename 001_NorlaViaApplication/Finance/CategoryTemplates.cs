namespace NorlaVia.Application.Finance;

/// <summary>
/// One category template row.
/// </summary>
/// <param name="Id">Template id.</param>
/// <param name="Kind">Category kind.</param>
/// <param name="ParentId">Template parent id.</param>
/// <param name="Name">Template name.</param>
/// <param name="SortOrder">Template order.</param>
/// <param name="IsFixedMonthlyCost">Template fixed-charge flag.</param>
/// <param name="ParentName">Template parent name.</param>
/// <param name="LikelyAdded">True when the user probably already has this category.</param>
public sealed record CategoryTemplateItem(int Id, string Kind, int? ParentId, string Name, int SortOrder, bool IsFixedMonthlyCost, string? ParentName, bool LikelyAdded);

/// <summary>
/// Result of seeding categories for a user.
/// </summary>
/// <param name="Seeded">Whether templates were copied.</param>
/// <param name="Reason">Reason for the outcome.</param>
public sealed record CategorySeedResult(bool Seeded, string Reason);

/// <summary>
/// Result of adding categories from templates.
/// </summary>
/// <param name="Added">Number of categories added.</param>
/// <param name="Skipped">Number of templates skipped.</param>
public sealed record CategoryFromTemplatesResult(int Added, int Skipped);
