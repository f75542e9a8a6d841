/*
 * Declares the monthly budget view, saving and deleting budget entries, and a per-year copy from
 * January to the remaining months that returns an int.
 */
namespace NorlaVia.Application.Finance;

public interface IBudgetService
{
    Task<BudgetMonthView> GetMonthViewAsync(int year, int month, CancellationToken cancellationToken = default);

    Task SaveAsync(BudgetDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);

    Task<int> CopyJanuaryToRestAsync(int year, CancellationToken cancellationToken = default);
}
