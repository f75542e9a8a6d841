using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService
{
    /// <summary>Wydatek celu należy do zakresu listy: konto organizacji (albo użytkownik) i zakres celu transakcji (SHORT/STRATEGIC).</summary>
    private static bool TransactionMatchesScope(FinancialTransaction transaction, long accountId, int userId, string scope) =>
        (transaction.OrganizationAccountId == accountId || transaction.UserId == userId)
        && GoalScopes.Normalize(transaction.GoalScope) == GoalScopes.Normalize(scope);
}
