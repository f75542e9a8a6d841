/*
 * Offers life-goal templates through a synchronous meta call and an async list with nullable age
 * group and category arguments, plus a schema check.
 */
namespace NorlaVia.Application.Goals;

public interface ILifeGoalsTemplateService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    LifeGoalTemplateMeta GetMeta();

    Task<IReadOnlyList<LifeGoalTemplateItem>> ListAsync(
        string? ageGroup,
        string? category,
        CancellationToken cancellationToken = default);
}
