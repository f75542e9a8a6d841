/*
 * Declares rental management: properties, tenants, contracts with their costs, cost types with a
 * seeding call, and monthly settlements. Properties, tenants, contracts and cost types each have a
 * list, a nullable get, a save from a draft and a delete by long id. A settlement is generated for
 * a contract, year and month from quantities keyed by long ids. Its status is changed by string,
 * and adjustments are added to it.
 */
namespace NorlaVia.Application.Rentals;

public interface IRentalService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<RentalOverview> GetOverviewAsync(CancellationToken cancellationToken = default);

    Task<RentalFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RentalPropertyListItem>> ListPropertiesAsync(CancellationToken cancellationToken = default);

    Task<RentalPropertyDetail?> GetPropertyAsync(long id, CancellationToken cancellationToken = default);

    Task<RentalPropertyDetail> SavePropertyAsync(RentalPropertyDraft draft, CancellationToken cancellationToken = default);

    Task DeletePropertyAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RentalTenantListItem>> ListTenantsAsync(CancellationToken cancellationToken = default);

    Task<RentalTenantDetail?> GetTenantAsync(long id, CancellationToken cancellationToken = default);

    Task<RentalTenantDetail> SaveTenantAsync(RentalTenantDraft draft, CancellationToken cancellationToken = default);

    Task DeleteTenantAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RentalContractListItem>> ListContractsAsync(CancellationToken cancellationToken = default);

    Task<RentalContractDetail?> GetContractAsync(long id, CancellationToken cancellationToken = default);

    Task<RentalContractDetail> SaveContractAsync(RentalContractDraft draft, CancellationToken cancellationToken = default);

    Task DeleteContractAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other saves, this returns a nullable cost detail, so callers must handle null. It
    /// takes the owning contract id beside the draft.
    /// </summary>
    Task<RentalContractCostDetail?> SaveContractCostAsync(
        long contractId,
        RentalContractCostDraft draft,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deleting a cost needs both the contract id and the cost id.
    /// </summary>
    Task DeleteContractCostAsync(long contractId, long costId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RentalCostTypeListItem>> ListCostTypesAsync(CancellationToken cancellationToken = default);

    Task<RentalCostTypeDetail?> GetCostTypeAsync(long id, CancellationToken cancellationToken = default);

    Task<RentalCostTypeDetail> SaveCostTypeAsync(RentalCostTypeDraft draft, CancellationToken cancellationToken = default);

    Task DeleteCostTypeAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Seeding takes no arguments besides cancellation and returns an int.
    /// </summary>
    Task<int> SeedDefaultCostTypesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RentalSettlementListItem>> ListSettlementsAsync(CancellationToken cancellationToken = default);

    Task<RentalSettlementDetail?> GetSettlementAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same contract id, int year and int month as GenerateSettlementAsync.
    /// </summary>
    Task<IReadOnlyList<RentalSettlementQuantityInput>> GetSettlementQuantityInputsAsync(
        long contractId,
        int year,
        int month,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// quantities maps long keys to nullable decimals, so an entry can be present without a value.
    /// The signature sets no range on year or month.
    /// </summary>
    Task<RentalSettlementDetail> GenerateSettlementAsync(
        long contractId,
        int year,
        int month,
        IReadOnlyDictionary<long, decimal?> quantities,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// status is a free string, and the call returns the updated settlement detail.
    /// </summary>
    Task<RentalSettlementDetail> UpdateSettlementStatusAsync(
        long id,
        string status,
        CancellationToken cancellationToken = default);

    Task DeleteSettlementAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// An adjustment carries a label, a decimal amount that the type allows to be negative, and a
    /// nullable note. The call returns no value.
    /// </summary>
    Task AddSettlementAdjustmentAsync(
        long settlementId,
        string label,
        decimal amount,
        string? note,
        CancellationToken cancellationToken = default);
}
