using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Mapowanie bazy głównej: tabele i kolumny snake_case (jak w surowym SQL łatek schematu),
/// <c>OrganizationAccountId</c> jako <c>account_id</c>, klucze złożone oraz filtr konta organizacji
/// z <see cref="NorlaVia.Application.Security.IAccountScope"/>.
/// </summary>
public sealed partial class BranotoDbContext
{
    /// <summary>
    /// Only types listed here get a table name, snake_case columns and the account filter. Any
    /// other entity keeps EF Core default naming and is not filtered.
    /// </summary>
    private static readonly Dictionary<Type, string> TableNames = new()
    {
        [typeof(User)] = "users",
        [typeof(OrganizationAccount)] = "accounts",
        [typeof(AccountUser)] = "account_users",
        [typeof(FinancialAccount)] = "pf_accounts",
        [typeof(FinancialCategory)] = "pf_categories",
        [typeof(AccountCard)] = "pf_account_cards",
        [typeof(CategoryTemplate)] = "pf_category_templates",
        [typeof(FinancialTransaction)] = "pf_transactions",
        [typeof(Budget)] = "pf_budgets",
        [typeof(BudgetRule)] = "pf_budget_rules",
        [typeof(NbpFxRate)] = "nbp_fx_rates",
        [typeof(NbpFxDaily)] = "nbp_fx_daily",
        [typeof(FinanceAlertSettings)] = "pf_alert_settings",
        [typeof(Loan)] = "pf_loans",
        [typeof(LoanInterestRate)] = "pf_loan_interest_rates",
        [typeof(LoanHoliday)] = "pf_loan_holidays",
        [typeof(LoanCategoryRole)] = "pf_loan_category_roles",
        [typeof(Asset)] = "assets",
        [typeof(AssetPfAccount)] = "asset_pf_accounts",
        [typeof(Domain.Entities.Insurance)] = "insurances",
        [typeof(InvestPortfolio)] = "invest_portfolios",
        [typeof(PortfolioMetricsCurrent)] = "portfolio_metrics_current",
        [typeof(InvestInstrument)] = "invest_instruments",
        [typeof(InvestPrice)] = "invest_prices",
        [typeof(InvestTransaction)] = "invest_transactions",
        [typeof(InvestDividend)] = "invest_dividends",
        [typeof(InvestCashMovement)] = "invest_cash_movements",
        [typeof(PortfolioPositionSnapshot)] = "portfolio_position_snapshots",
        [typeof(PortfolioInitialPosition)] = "portfolio_initial_positions",
        [typeof(PortfolioValuation)] = "portfolio_valuations",
        [typeof(PortfolioAdjustment)] = "portfolio_adjustments",
        [typeof(PitSettlement)] = "pit_settlements",
        [typeof(GlobalContributionLimit)] = "global_contribution_limits",
        [typeof(InvestPositionAlertSettings)] = "invest_position_alert_settings",
        [typeof(InvestPositionAlertOverride)] = "invest_position_alert_overrides",
        [typeof(BondEvent)] = "bond_events",
        [typeof(BondImportBatch)] = "bond_import_batches",
        [typeof(BondImportRow)] = "bond_import_rows",
        [typeof(BondInterestCache)] = "bond_interest_cache",
        [typeof(Project)] = "projects",
        [typeof(ProjectItem)] = "project_items",
        [typeof(ProjectTemplate)] = "project_templates",
        [typeof(ProjectTemplateItem)] = "project_template_items",
        [typeof(PlannerList)] = "planner_lists",
        [typeof(PlannerCategory)] = "planner_categories",
        [typeof(PlannerTask)] = "planner_tasks",
        [typeof(PlannerTaskTransaction)] = "planner_task_transactions",
        [typeof(PlannerMailSettings)] = "planner_mail_settings",
        [typeof(PlannerMailLog)] = "planner_mail_logs",
        [typeof(PortfolioGoal)] = "portfolio_goals",
        [typeof(PortfolioGoalSource)] = "portfolio_goal_sources",
        [typeof(PortfolioGoalMovement)] = "portfolio_goal_movements",
        [typeof(PortfolioGoalStrategicMovement)] = "portfolio_goal_strategic_movements",
        [typeof(PortfolioGoalAllocation)] = "portfolio_goal_allocations",
        [typeof(PfGoalBudgetPlan)] = "pf_goal_budget_plans",
        [typeof(PfGoalBudgetPlanMode)] = "pf_goal_budget_plan_modes",
        [typeof(LifeGoalsTemplate)] = "life_goals_templates",
        [typeof(RentalProperty)] = "rental_properties",
        [typeof(RentalTenant)] = "rental_tenants",
        [typeof(RentalLease)] = "rental_contracts",
        [typeof(RentalCostType)] = "rental_cost_types",
        [typeof(RentalContractCost)] = "rental_contract_costs",
        [typeof(RentalSettlement)] = "rental_settlements",
        [typeof(RentalSettlementItem)] = "rental_settlement_items",
        [typeof(ModuleDefinition)] = "modules",
        [typeof(RoleModule)] = "role_modules",
        [typeof(UserTrustedDevice)] = "user_trusted_devices",
        [typeof(PasswordResetToken)] = "password_reset_tokens",
        [typeof(UserOnboarding)] = "user_onboarding",
        [typeof(UserOnboardingState)] = "user_onboarding_state",
        [typeof(AccountMenuVisibility)] = "account_menu_visibility",
        [typeof(AuditLog)] = "audit_logs",
        [typeof(NotificationTemplate)] = "notification_templates",
        [typeof(UserNotificationPreference)] = "user_notification_preferences",
        [typeof(NotificationSentLog)] = "notification_sent_logs",
    };

    /// <summary>Konto organizacji bieżącej sesji; <c>null</c> (start, instalator) wyłącza filtr.</summary>
    private long? CurrentAccountId => accountScope.CurrentAccountId;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // PlanModule is not in TableNames, so the loop below neither renames nor filters it.
        ConfigurePlanModule(modelBuilder.Entity<PlanModule>());
        modelBuilder.Entity<ModuleDefinition>().HasKey(x => x.ModuleKey);
        modelBuilder.Entity<RoleModule>().HasKey(x => new { x.Role, x.ModuleKey });
        modelBuilder.Entity<AccountMenuVisibility>().HasKey(x => new { x.OrganizationAccountId, x.ModuleKey });
        modelBuilder.Entity<UserOnboardingState>().HasKey(x => x.UserId);
        // The key value comes from the application, so EF Core inserts the supplied value instead
        // of expecting the database to generate it. The same applies to the other
        // ValueGeneratedNever keys below.
        modelBuilder.Entity<UserOnboardingState>().Property(x => x.UserId).ValueGeneratedNever();
        modelBuilder.Entity<NbpFxRate>().HasKey(x => x.Code);
        modelBuilder.Entity<NbpFxDaily>().HasKey(x => new { x.Code, x.RateDate });
        modelBuilder.Entity<LoanCategoryRole>().HasKey(x => new { x.CategoryId, x.RoleCode });
        modelBuilder.Entity<PortfolioMetricsCurrent>().HasKey(x => x.PortfolioId);
        modelBuilder.Entity<PortfolioMetricsCurrent>().Property(x => x.PortfolioId).ValueGeneratedNever();
        modelBuilder.Entity<PortfolioPositionSnapshot>().HasKey(x => new { x.PortfolioId, x.InstrumentId });
        // Five-part key: at most one allocation per user, goal and source.
        modelBuilder.Entity<PortfolioGoalAllocation>().HasKey(x => new { x.UserId, x.GoalType, x.GoalId, x.SourceKind, x.SourceId });
        modelBuilder.Entity<GlobalContributionLimit>().HasKey(x => x.TaxYear);
        modelBuilder.Entity<GlobalContributionLimit>().Property(x => x.TaxYear).ValueGeneratedNever();
        modelBuilder.Entity<LifeGoalsTemplate>().Property(x => x.Id).ValueGeneratedNever();

        // Runs after the explicit key setup, so the properties it renames are already known.
        foreach (var (type, table) in TableNames)
        {
            var entity = modelBuilder.Entity(type);
            entity.ToTable(table);
            foreach (var property in entity.Metadata.GetProperties())
            {
                // Example: PriceDate maps to price_date and OrganizationAccountId to account_id.
                entity.Property(property.Name).HasColumnName(
                    property.Name == "OrganizationAccountId" ? "account_id" : JsonNamingPolicy.SnakeCaseLower.ConvertName(property.Name));
            }

            // Only a non-nullable long OrganizationAccountId gets the filter. AccountUser is
            // excluded, so its rows are visible across accounts.
            if (type != typeof(AccountUser) && type.GetProperty("OrganizationAccountId")?.PropertyType == typeof(long))
            {
                entity.HasQueryFilter(AccountFilter(type));
            }
        }
    }

    /// <summary>
    /// The entity type is known only at runtime, so the filter lambda is assembled from
    /// expressions.
    /// </summary>
    private LambdaExpression AccountFilter(Type type)
    {
        // e => CurrentAccountId == null || e.OrganizationAccountId == CurrentAccountId
        var entity = Expression.Parameter(type, "e");
        // Referencing this context instance makes EF Core read CurrentAccountId for each query
        // instead of fixing the value when the model is built.
        var current = Expression.Property(Expression.Constant(this), nameof(CurrentAccountId));
        // The column is widened to long? so it can be compared with the nullable current account.
        var column = Expression.Convert(Expression.Property(entity, "OrganizationAccountId"), typeof(long?));
        // A null current account makes the filter true for every row.
        return Expression.Lambda(
            Expression.OrElse(
                Expression.Equal(current, Expression.Constant(null, typeof(long?))),
                Expression.Equal(column, current)),
            entity);
    }
}
