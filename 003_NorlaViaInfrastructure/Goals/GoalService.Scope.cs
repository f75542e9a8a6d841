using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService
{
    /// <summary>Wydatek celu należy do zakresu listy (SHORT/STRATEGIC); konto albo użytkownika sprawdza już zapytanie, <paramref name="scope"/> jest znormalizowany.</summary>
    private static bool TransactionMatchesScope(FinancialTransaction transaction, long accountId, int userId, string scope) =>
        GoalScopes.Normalize(transaction.GoalScope) == scope;
}
