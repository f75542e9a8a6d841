namespace NorlaVia.Application.Finance;

/// <summary>
/// RuleMonthValue is synchronous and takes no storage input, so it can be called per month without
/// I/O.
/// </summary>
public interface IBudgetRuleService
{
    /// <summary>
    /// activeOnly defaults to false, so inactive rules are listed as well unless the caller asks
    /// otherwise.
    /// </summary>
    Task<IReadOnlyList<BudgetRuleListItem>> ListAsync(bool activeOnly = false, CancellationToken cancellationToken = default);

    Task<BudgetRuleListItem> SaveAsync(BudgetRuleDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>Kwoty reguł przypadające na miesiąc, per kategoria.</summary>
    Task<IReadOnlyDictionary<int, decimal>> ProjectedForMonthAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Kwota reguły w danym miesiącu wg maski miesięcy i sposobu podziału.</summary>
    decimal RuleMonthValue(int monthsMask, string distribution, decimal amount, int month);
}
