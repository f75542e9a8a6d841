/*
 * Verifies that a portfolio goal with the given id and scope belongs to the current user,
 * reporting any miss or failure as a goal_id validation error.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    private async Task AssertGoalAsync(
        int goalId,
        string goalScope,
        CancellationToken cancellationToken)
    {
        await using var scopedDb = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Sits outside the try, so a missing session escapes as InvalidOperationException rather
        // than a validation error.
        var userId = (_userSession.CurrentUser
            ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.")).Id;

        try
        {
            var exists = await scopedDb.Set<PortfolioGoal>()
                .AnyAsync(
                    goal =>
                        goal.Id == goalId &&
                        goal.UserId == userId &&
                        goal.Scope == goalScope,
                    cancellationToken);
            if (!exists)
                throw new TransactionValidationException("goal_id", "Nie znaleziono celu.");
        }
        catch (TransactionValidationException)
        {
            // Rethrown unchanged so the catch-all below keeps the not-found message.
            throw;
        }
        catch
        {
            // Every other exception, cancellation included, becomes a goal_id error with a
            // separate message.
            throw new TransactionValidationException("goal_id", "Moduł celów jest niedostępny.");
        }
    }
}
