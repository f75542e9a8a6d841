/*
 * Registers the finance module: a named "nbp" HTTP client for exchange rates, the rate and
 * currency conversion helpers, and the account, transaction, import, budget, loan and analysis
 * services, all as singletons.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Finance;
using NorlaVia.Infrastructure.Finance;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    private static void AddFinance(IServiceCollection services, IConfiguration configuration)
    {
        // The base URL is read once at registration, not on each client creation, so a later
        // configuration change is not picked up. A missing or blank value falls back to the public
        // NBP API root.
        var nbpBaseUrl = configuration["Nbp:BaseUrl"];
        services.AddHttpClient("nbp", client => client.BaseAddress = new Uri(string.IsNullOrWhiteSpace(nbpBaseUrl) ? "https://api.nbp.pl/" : nbpBaseUrl));
        services.AddSingleton<INbpRatesService, NbpRatesService>();
        // Registered by concrete type with no interface, so consumers must request
        // TransactionFxConverter itself.
        services.AddSingleton<TransactionFxConverter>();

        services.AddSingleton<IAccountBalanceService, AccountBalanceService>();
        services.AddSingleton<IFinancialAccountService, FinancialAccountService>();
        services.AddSingleton<IAccountCardService, AccountCardService>();
        services.AddSingleton<ICategoryService, CategoryService>();
        services.AddSingleton<ITransactionStore, EfTransactionStore>();
        services.AddSingleton<IBankImportService, BankImportService>();
        services.AddSingleton<IBudgetRuleService, BudgetRuleService>();
        services.AddSingleton<IBudgetService, BudgetService>();
        services.AddSingleton<IFinanceSummaryService, FinanceSummaryService>();
        // Also registered only by concrete type, for LoanService and other consumers that take the
        // engine directly.
        services.AddSingleton<LoanAmortizationEngine>();
        services.AddSingleton<ILoanService, LoanService>();
        services.AddSingleton<IAccountsStatusService, AccountsStatusService>();
        services.AddSingleton<IMonthlyStatusService, MonthlyStatusService>();
        services.AddSingleton<IFinanceInsightsEngine, FinanceInsightsEngine>();
        services.AddSingleton<IFinanceAlertService, FinanceAlertService>();
        services.AddSingleton<IFinanceAnalysisService, FinanceAnalysisService>();
    }
}
