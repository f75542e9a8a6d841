/*
 * Declares projects and their items: an overview, form options, a nullable detail by long id, and
 * save and delete for a project. Both item calls carry the owning project id beside the item draft
 * or id.
 */
namespace NorlaVia.Application.Projects;

public interface IProjectService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<ProjectOverview> GetOverviewAsync(CancellationToken cancellationToken = default);

    Task<ProjectFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<ProjectDetail?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<ProjectDetail> SaveAsync(ProjectDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);

    Task<ProjectItemDetail> SaveItemAsync(long projectId, ProjectItemDraft draft, CancellationToken cancellationToken = default);

    Task DeleteItemAsync(long projectId, long itemId, CancellationToken cancellationToken = default);
}
