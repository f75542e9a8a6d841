/*
 * Builds a ranked list of goal suggestions from goal list items that are already loaded. Each
 * suggestion has a level, a Polish title and text, and an optional call to action. Build runs
 * every goal through several independent rule checks, so one goal can produce more than one scored
 * suggestion. AppendIkeReminder then queries the database for goals backed by an IKE portfolio and
 * adds at most one reminder. All results are sorted by score, highest first, and capped at 30, and
 * amounts at or below 0.001 count as zero throughout.
 */
using NorlaVia.Application.Goals;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

public sealed class GoalSuggestionService : IGoalSuggestionService
{
    /// <summary>
    /// Only AppendIkeReminder uses this factory, creating a short-lived context for each goal it
    /// checks against the database.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;

    public GoalSuggestionService(IDbContextFactory<BranotoDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public IReadOnlyList<GoalSuggestion> Build(string scope, IReadOnlyList<GoalListItem> goals)
    {
        scope = GoalScopes.Normalize(scope);
        var suggestions = new List<ScoredSuggestion>();

        foreach (var goal in goals)
        {
            var isFinished = GoalStatuses.IsFinished(goal.Status);

            // A null DaysLeft does not match the pattern, so a goal without a due date is never
            // reported as overdue; this rule has the top score of 100.
            if (!isFinished && goal.DaysLeft is < 0 && goal.Remaining > 0.001m)
            {
                suggestions.Add(Item(
                    "danger",
                    "Cel po terminie",
                    $"„{goal.Name}” jest po terminie. Brakuje {Money(goal.Remaining, goal.Currency)}.",
                    100,
                    new GoalSuggestionCta("Edytuj cel", "edit", goal.Id)));
            }

            // Requiring a saved amount above 0.001 keeps goals that have nothing left to save but
            // also nothing saved from being offered as achieved.
            if (!isFinished && goal.Remaining <= 0.001m && goal.CurrentAmount > 0.001m)
            {
                suggestions.Add(Item(
                    "success",
                    "Cel osiągnięty",
                    $"„{goal.Name}” ma już wystarczającą kwotę. Oznaczyć jako osiągnięty?",
                    90,
                    new GoalSuggestionCta("Oznacz jako osiągnięty", "mark_achieved", goal.Id)));
            }

            // This check ignores isFinished, and CoverageOk must be explicitly false, so a null
            // coverage result adds nothing.
            if (string.Equals(goal.Status, "ACHIEVED", StringComparison.OrdinalIgnoreCase)
                && goal.IsDedicated
                && goal.CoverageOk == false)
            {
                // A missing shortfall is shown in the text as zero.
                var shortfall = goal.CoverageShortfall ?? 0m;
                suggestions.Add(Item(
                    "warning",
                    "Brak pokrycia środków",
                    $"„{goal.Name}” jest oznaczony jako osiągnięty, ale na źródłach brakuje {Money(shortfall, goal.Currency)}. Dopłać środki albo oznacz jako zrealizowany, jeśli wydatek już poniesiono.",
                    95,
                    new GoalSuggestionCta(
                        "Edytuj cel",
                        "edit",
                        goal.Id)));
            }

            if (!isFinished && string.Equals(goal.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
            {
                // The window is inclusive, so a goal due today (0) or in exactly 14 days
                // qualifies; negative values are left to the overdue rule above.
                if (goal.DaysLeft is >= 0 and <= 14 && goal.Remaining > 0.001m)
                {
                    var payAmount = SuggestPayAmount(goal);
                    suggestions.Add(Item(
                        "warning",
                        "Mało czasu do terminu",
                        $"„{goal.Name}”: zostało {goal.DaysLeft} dni. Brakuje {Money(goal.Remaining, goal.Currency)}.",
                        80,
                        goal.IsDedicated
                            ? new GoalSuggestionCta("Edytuj cel", "edit", goal.Id)
                            : new GoalSuggestionCta("Dodaj wpłatę", "pay", goal.Id, payAmount)));
                }
            }

            // This can fire alongside the short-deadline rule for the same goal, and both
            // suggestions are kept.
            if (string.Equals(goal.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
                && !goal.IsDedicated && goal.CurrentAmount <= 0.001m && goal.Remaining > 0.001m)
            {
                var payAmount = SuggestPayAmount(goal);
                suggestions.Add(Item(
                    "info",
                    "Zacznij od pierwszej wpłaty",
                    $"„{goal.Name}” nie ma jeszcze wpłat. Dodaj pierwszą wpłatę, żeby ruszyć z miejsca.",
                    60,
                    new GoalSuggestionCta("Dodaj wpłatę", "pay", goal.Id, payAmount)));
            }

            if (string.Equals(goal.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
                && !goal.IsDedicated && goal.Remaining > 0.001m)
            {
                // The check fires only when the six-month pace is under 80% of the required
                // monthly amount: with 500 required, a pace of 390 triggers it (below 400) and 400
                // does not.
                if (goal.RequiredMonthlyToDue is not null
                    && goal.Pace6m is not null
                    && goal.Pace6m < goal.RequiredMonthlyToDue.Value * 0.8m)
                {
                    var payAmount = SuggestPayAmount(goal);
                    suggestions.Add(Item(
                        "warning",
                        "Tempo może być za niskie",
                        $"„{goal.Name}”: tempo 6m jest niższe niż potrzebne do terminu. Rozważ dopłatę.",
                        55,
                        new GoalSuggestionCta("Dodaj wpłatę", "pay", goal.Id, payAmount)));
                }
            }
        }

        // The reminder is added after all per-goal rules, and its score of 88 decides where it
        // lands after sorting.
        AppendIkeReminder(scope, goals, suggestions);

        // OrderByDescending is a stable sort, so suggestions with equal scores keep the order in
        // which they were added.
        return suggestions
            .OrderByDescending(static item => item.Score)
            .Take(30)
            .Select(static item => item.Suggestion)
            .ToList();
    }

    /// <summary>
    /// Goals are checked in list order, and the method stops after the first qualifying goal, so it
    /// adds at most one reminder.
    /// </summary>
    private void AppendIkeReminder(
        string scope,
        IReadOnlyList<GoalListItem> goals,
        List<ScoredSuggestion> suggestions)
    {
        // When a goal is backed by an IKE portfolio, ask for a current-year
        // entry if none exists before the five-year threshold.
        var yearNow = DateTime.Today.Year;

        foreach (var goal in goals)
        {
            GoalSourceBadge? primary = null;
            foreach (var source in goal.Sources)
            {
                if (source.IsPrimary)
                {
                    primary = source;
                    break;
                }
            }

            // A source flagged as primary wins; otherwise the first source is used, and a goal
            // with no sources is skipped.
            primary ??= goal.Sources.Count > 0 ? goal.Sources[0] : null;
            if (primary is null
                || !string.Equals(primary.SourceKind, "PORTFOLIO", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var portfolioId = primary.SourceId;
            if (portfolioId <= 0)
            {
                continue;
            }

            // The context is disposed at the end of each loop iteration, including iterations that
            // exit early through continue.
            using var db = _dbContextFactory.CreateDbContext();
            var portfolio = db.InvestPortfolios
                .AsNoTracking()
                .FirstOrDefault(row => row.Id == portfolioId);
            if (portfolio is null
                || !string.Equals(
                    portfolio.AccountType,
                    "IKE",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Every transfer date into the portfolio is loaded into memory, then counted there by
            // calendar year.
            var contributionDates = db.FinancialTransactions
                .AsNoTracking()
                .Where(txn => txn.Type == "TRANSFER"
                              && txn.DestinationPortfolioId == portfolioId)
                .Select(txn => txn.TransactionDate)
                .ToList();

            // Several contributions in the same year count as one year, so three transfers in 2023
            // add 1 to the count.
            var contributionYearCount = contributionDates
                .Select(static date => date.Year)
                .Distinct()
                .Count();
            if (contributionYearCount >= 5)
            {
                continue;
            }

            // Before the threshold is reached, a missing current-year
            // contribution is worth surfacing.
            var nowHasContribution = contributionDates.Any(date => date.Year == yearNow);
            if (nowHasContribution)
            {
                continue;
            }

            // The count is below 5 at this point, so three contribution years leave 2 remaining.
            var remainingYears = Math.Max(0, 5 - contributionYearCount);
            var text = $"Cel jest powiązany z portfelem IKE „{portfolio.Name}”. "
                       + $"W {yearNow} nie widać jeszcze żadnej wpłaty na IKE.";
            // If no year has a contribution yet, only the base sentence is shown, without any
            // progress toward five years.
            if (contributionYearCount > 0)
            {
                text += $" Masz odnotowane wpłaty w {contributionYearCount} latach — do progu 5 lat brakuje {remainingYears}.";
            }

            suggestions.Add(Item(
                level: "info",
                title: $"Wpłata na IKE w {yearNow}",
                text: text,
                score: 88,
                cta: null));

            return;
        }
    }

    private static ScoredSuggestion Item(
        string level,
        string title,
        string text,
        int score,
        GoalSuggestionCta? cta = null)
    {
        return new ScoredSuggestion(new GoalSuggestion(level, title, text, cta), score);
    }

    /// <summary>
    /// The amount is the smaller of the remaining amount and the required monthly amount, rounded
    /// to two decimals away from zero and never below zero. For example, remaining 1234.565 with
    /// 300 required gives 300.00, and remaining 10.005 with no required amount gives 10.01.
    /// </summary>
    private static decimal SuggestPayAmount(GoalListItem goal)
    {
        var remaining = goal.Remaining;
        var amount = goal.RequiredMonthlyToDue is null
            ? remaining
            : Math.Min(remaining, goal.RequiredMonthlyToDue.Value);

        return Math.Max(0m, decimal.Round(amount, 2, MidpointRounding.AwayFromZero));
    }

    private static string Money(decimal value, string currency)
    {
        // The value is formatted with the Polish culture's group and decimal separators and
        // exactly two decimals, followed by a space and the currency code as given.
        return value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")) + " " + currency;
    }

    /// <summary>
    /// The score is used only for sorting and is dropped from the returned suggestions.
    /// </summary>
    private sealed record ScoredSuggestion(GoalSuggestion Suggestion, int Score);
}
