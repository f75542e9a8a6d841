/*
 * Declares category management: listing with an optional kind filter, saving, deleting, seeding
 * defaults, and adding categories from templates selected by id. Templates are listed on their
 * own, so a caller can pick ids to pass to AddFromTemplatesAsync.
 */
namespace NorlaVia.Application.Finance;

public interface ICategoryService
{
    Task<IReadOnlyList<CategoryListItem>> ListAsync(string? kind = null, CancellationToken cancellationToken = default);

    Task<CategoryListItem> SaveAsync(CategoryDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(int id, CancellationToken cancellationToken = default);

    Task<CategorySeedResult> SeedDefaultsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CategoryTemplateItem>> ListTemplatesAsync(CancellationToken cancellationToken = default);

    Task<CategoryFromTemplatesResult> AddFromTemplatesAsync(IReadOnlyList<int> templateIds, CancellationToken cancellationToken = default);
}
