/*
 * Maps a help context id to a help topic id through a fixed, case-insensitive table. An exact
 * match is tried first. Otherwise trailing dot-separated segments are dropped one at a time until
 * a shorter prefix matches. Ids that are empty or never match fall back to "help.home".
 * GetAllMappings hands out a new dictionary built from the table, so callers cannot change the
 * static map.
 */
using NorlaVia.Application.Help;

namespace NorlaVia.Desktop.Help;

/// <summary>
/// Prefix-to-topic map for <see cref="IHelpContextRegistry"/> (MAN-03). Longest
/// matching prefix wins so a specific <c>finance.transactions.editor</c> can
/// override the general <c>finance.transactions</c> mapping.
/// </summary>
public sealed class HelpContextRegistry : IHelpContextRegistry
{
    /// <summary>
    /// Keys compare ordinal and case-insensitive, so "Dashboard" and "DASHBOARD" both hit the same
    /// entry. Entries use indexer assignment, so a repeated key would silently keep the later value
    /// instead of throwing. Several keys may share one topic, as the admin tools and
    /// contribution-limits ids both do.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        // Finance
        ["dashboard"] = "dashboard.overview",
        ["finance.transactions"] = "transactions.overview",
        ["finance.bank-import"] = "transactions.import",
        ["finance.accounts"] = "accounts.overview",
        ["accounts.status"] = "accounts.status",
        ["finance.categories"] = "categories.overview",
        ["finance.budgets"] = "budget.monthly",
        ["finance.summary"] = "budget.summary",
        ["finance.budget-rules"] = "budget.rules",
        ["finance.analysis"] = "analysis.overview",
        ["finance.monthly-status"] = "monthly-status.overview",
        ["finance.nbp-rates"] = "accounts.nbp",
        ["finance.loans"] = "loans.overview",

        // Investments
        ["invest.invest"] = "investments.overview",
        ["invest.calculators"] = "calculators.overview",

        // Alpha
        ["alpha.activation"] = "alpha.activation",
        ["alpha.dashboard"] = "alpha.dashboard",
        ["alpha.screener"] = "alpha.screener",
        ["alpha.paper"] = "alpha.paper",
        ["alpha.journal"] = "alpha.journal",
        ["alpha.backtest"] = "alpha.backtest",
        ["alpha.company"] = "alpha.company",

        // Other panels
        ["goals.goals"] = "goals.overview",
        ["assets.assets"] = "assets.overview",
        ["assets.insurances"] = "insurance.overview",
        ["projects.projects"] = "projects.overview",
        ["planer.planer"] = "planer.overview",
        ["rentals.rentals"] = "rentals.overview",
        ["updates"] = "updates.overview",
        ["license"] = "administration.license",

        // Administration
        ["admin.hub"] = "administration.organization",
        ["admin.security"] = "administration.security",
        ["admin.backup"] = "administration.backup",
        ["admin.audit"] = "administration.audit",
        ["admin.notifications"] = "notifications.overview",
        ["admin.tools"] = "administration.diagnostics",
        ["config.contribution-limits"] = "administration.diagnostics",
        ["admin.onboarding"] = "administration.onboarding",

        // Misc
        ["help"] = "help.home",
        ["login"] = "troubleshooting.login-totp",
        ["shortcuts"] = "shortcuts.overview",

        // Shortcuts panel
        ["shortcuts.overview"] = "shortcuts.overview",

        // Editors & pickers
        ["transactions.editor"] = "transactions.editor",
        ["accounts.editor"] = "accounts.editor",
        ["accounts.card-editor"] = "accounts.cards",
        ["categories.editor"] = "categories.editor",
        ["categories.templates"] = "categories.overview",
        ["budget.item-editor"] = "budget.monthly",
        ["budget.rule-editor"] = "budget.rules",
        ["loans.editor"] = "loans.editor",
        ["loans.payment"] = "loans.payment",
        ["loans.history"] = "loans.overview",
        ["loans.simulation"] = "loans.overview",
        ["investments.portfolio-editor"] = "investments.portfolio",
        ["investments.instrument-editor"] = "investments.instrument",
        ["investments.transaction-editor"] = "investments.transaction",
        ["investments.dividend-editor"] = "investments.dividend",
        ["investments.cash-editor"] = "investments.cash",
        ["investments.valuation-editor"] = "investments.valuation",
        ["investments.bond-event"] = "investments.bond-event",
        ["goals.editor"] = "goals.editor",
        ["goals.template-picker"] = "goals.overview",
        ["assets.editor"] = "assets.editor",
        ["insurance.editor"] = "insurance.editor",
        ["projects.editor"] = "projects.editor",
        ["rentals.editor"] = "rentals.editor",

        // View model names used directly as context ids.
        ["DashboardViewModel"] = "dashboard.overview",
        ["TransactionsViewModel"] = "transactions.overview",
        ["BankImportViewModel"] = "transactions.import",
        ["AccountsViewModel"] = "accounts.overview",
        ["AccountsStatusViewModel"] = "accounts.status",
        ["CategoriesViewModel"] = "categories.overview",
        ["BudgetsViewModel"] = "budget.monthly",
        ["FinanceSummaryViewModel"] = "budget.summary",
        ["BudgetRulesViewModel"] = "budget.rules",
        ["FinanceAnalysisViewModel"] = "analysis.overview",
        ["MonthlyStatusViewModel"] = "monthly-status.overview",
        ["NbpRatesViewModel"] = "accounts.nbp",
        ["LoansViewModel"] = "loans.overview",
        ["InvestViewModel"] = "investments.overview",
        ["CalculatorsViewModel"] = "calculators.overview",
        ["AlphaActivationViewModel"] = "alpha.activation",
        ["AlphaDashboardViewModel"] = "alpha.dashboard",
        ["AlphaScreenerViewModel"] = "alpha.screener",
        ["AlphaPaperViewModel"] = "alpha.paper",
        ["AlphaJournalViewModel"] = "alpha.journal",
        ["AlphaBacktestViewModel"] = "alpha.backtest",
        ["AlphaCompanyViewModel"] = "alpha.company",
        ["GoalsViewModel"] = "goals.overview",
        ["AssetsViewModel"] = "assets.overview",
        ["InsurancesViewModel"] = "insurance.overview",
        ["ProjectsViewModel"] = "projects.overview",
        ["PlanerViewModel"] = "planer.overview",
        ["RentalsViewModel"] = "rentals.overview",
        ["UpdatePanelViewModel"] = "updates.overview",
        ["LicensePanelViewModel"] = "administration.license",
        ["AdminHubViewModel"] = "administration.overview",
        ["LoginViewModel"] = "troubleshooting.login-totp",
        ["HelpCenterViewModel"] = "help.home",
    };

    /// <inheritdoc />
    public string ResolveTopicId(string contextId)
    {
        // Null, empty and whitespace-only ids go straight to the default topic without touching
        // the map.
        if (string.IsNullOrWhiteSpace(contextId))
        {
            return "help.home";
        }

        // Only surrounding whitespace is removed. Inner characters must match a key exactly, apart
        // from letter case.
        var key = contextId.Trim();
        // An exact hit takes priority over any prefix. "shortcuts.overview" resolves here rather
        // than through its "shortcuts" prefix, even though both give the same topic.
        if (Map.TryGetValue(key, out var direct))
        {
            return direct;
        }

        // Walk up prefix segments: "a.b.c" -> "a.b" -> "a" -> default.
        var lastDot = key.LastIndexOf('.');
        // The loop stops when no dot remains (-1) or the only dot is at index 0. An id such as
        // ".x" therefore never looks up an empty prefix.
        while (lastDot > 0)
        {
            // For "finance.transactions.editor" there is no exact key, so the loop cuts at the
            // last dot and tries "finance.transactions", which returns "transactions.overview".
            // For "foo.bar" it tries "foo", finds nothing, then sees no dot left and exits.
            var prefix = key[..lastDot];
            if (Map.TryGetValue(prefix, out var mapped))
            {
                return mapped;
            }

            // Shortening the key keeps the search running from the longest prefix to the shortest.
            // The first match found is therefore the most specific one.
            key = prefix;
            lastDot = key.LastIndexOf('.');
        }

        // Reached when no exact key and no prefix matched, for example "unknown.panel", which
        // tries "unknown" and then gives up.
        return "help.home";
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> GetAllMappings() =>
        new Dictionary<string, string>(Map, StringComparer.OrdinalIgnoreCase);
}
