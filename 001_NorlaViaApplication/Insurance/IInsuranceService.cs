/*
 * Declares insurance records: a list with nullable filters, a nullable detail by long id, form
 * options, and a save from a draft that returns the detail. The interface has no delete;
 * SetActiveAsync switches a record on or off.
 */
namespace NorlaVia.Application.Insurance;

public interface IInsuranceService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InsuranceListItem>> ListAsync(
        InsuranceListFilters? filters = null,
        CancellationToken cancellationToken = default);

    Task<InsuranceDetail?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<InsuranceFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<InsuranceDetail> SaveAsync(InsuranceDraft draft, CancellationToken cancellationToken = default);

    Task SetActiveAsync(long id, bool isActive, CancellationToken cancellationToken = default);
}
